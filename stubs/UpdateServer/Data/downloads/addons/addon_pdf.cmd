@echo off
echo SolneNo download center sample: PDF Export Add-on (placeholder, installs nothing).
pause
