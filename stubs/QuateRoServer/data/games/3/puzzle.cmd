@echo off
echo Puzzle Box is running.
pause
