@echo off
echo SolneNo download center sample: Japanese Language Pack (placeholder, installs nothing).
pause
