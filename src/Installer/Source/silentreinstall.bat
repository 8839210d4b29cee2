@echo off
rem Silent reinstall, first step: removes the installed product. %1 app name, %2 product code.
msiexec /x %~2 /qn
exit /b %errorlevel%
