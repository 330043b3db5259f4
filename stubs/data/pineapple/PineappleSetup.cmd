@echo off
rem The stand-in feed's installer: it installs nothing.
echo Pineapple stand-in installer: nothing to install.
pause
