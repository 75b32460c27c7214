@echo off
reg add HKCU\Software\QuateRoStandIn\Runtime /f
