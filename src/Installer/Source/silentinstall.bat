@echo off
rem Silent install. %1 app name, %2 "/launch" or empty, %3 "lite" or empty, %4 install folder or empty.
set FOLDER=
if not "%~4"=="" set FOLDER=INSTALLFOLDER="%~4"
msiexec /i "%~dp0%~1 Installer.msi" /qn LAUNCH="%~2" EDITION="%~3" %FOLDER%
exit /b %errorlevel%
