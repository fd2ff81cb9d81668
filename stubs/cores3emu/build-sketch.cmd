@echo off
rem build-sketch.cmd - CoreS3 emulator stand-in (stubs/cores3emu), not the maker's script.
rem FirmwareBuilder runs it in Plugins\CoreS3Emu\native as "build-sketch.cmd cache\<key>", with
rem SE_VCVARS naming vcvars64.bat. It compiles <key>\sketch.cpp against the shim headers and links
rem it with out\CoreS3EmuRuntime.lib into <key>\firmware.dll, whose exports are shim\cores3emu.h's.
setlocal
cd /d "%~dp0"
call "%SE_VCVARS%" >nul || exit /b 1
cd /d "%~dp0"
cl /nologo /O2 /EHsc /utf-8 /LD /I shim /I "%~1" /Fo"%~1\sketch.obj" /Fe"%~1\firmware.dll" "%~1\sketch.cpp" /link /INCLUDE:cores3emu_create out\CoreS3EmuRuntime.lib
