@rem Stand-in data for the QuateRo web service stand-in (stubs/QuateRoServer).
@echo off
echo Puzzle Box is running.
pause
