@echo off
rem Silent uninstall. %1 app name, %2 product code.
msiexec /x %~2 /qn
exit /b %errorlevel%
