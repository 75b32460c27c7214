@echo off
echo Demo Quest is running.
pause
