@rem Stand-in data for the QuateRo web service stand-in (stubs/QuateRoServer).
@echo off
reg add HKCU\Software\QuateRoStandIn\Runtime /f
