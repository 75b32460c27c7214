@rem Stand-in data for the QuateRo web service stand-in (stubs/QuateRoServer).
@echo off
echo Star Raiders is running.
pause
