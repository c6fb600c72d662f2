@echo off
echo SolneNo download center sample: Solne Gothic font (placeholder, installs nothing).
pause
