@echo off
rem Registers AirTouch.Service.exe (beside this script) as the AirTouchService Windows service with
rem automatic start when it is missing, then starts it. The App runs this elevated.
sc query AirTouchService >nul 2>&1
if errorlevel 1 sc create AirTouchService binPath= "\"%~dp0AirTouch.Service.exe\"" start= auto DisplayName= "AirTouch Service"
sc start AirTouchService
exit /b 0
