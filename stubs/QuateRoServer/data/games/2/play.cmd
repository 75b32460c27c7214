@rem Stand-in data for the QuateRo web service stand-in (stubs/QuateRoServer).
@echo off
echo Demo Quest is running.
pause
