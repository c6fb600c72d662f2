@echo off
echo SolneNo download center sample: English Language Pack (placeholder, installs nothing).
pause
