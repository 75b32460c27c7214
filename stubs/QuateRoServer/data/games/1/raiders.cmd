@echo off
echo Star Raiders is running.
pause
