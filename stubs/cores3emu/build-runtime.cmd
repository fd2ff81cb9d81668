@echo off
rem build-runtime.cmd - CoreS3 emulator stand-in (stubs/cores3emu), not the maker's runtime.
rem Run once in Plugins\CoreS3Emu\native: compiles runtime\cores3emu.c with the Visual Studio C++
rem compiler into out\CoreS3EmuRuntime.lib. Without a compiler on PATH it takes vcvars64.bat from
rem SE_VCVARS or from vswhere (Visual Studio or Build Tools with C++).
setlocal
cd /d "%~dp0"
where cl >nul 2>nul && goto build
if not defined SE_VCVARS for /f "usebackq delims=" %%i in (`"%ProgramFiles(x86)%\Microsoft Visual Studio\Installer\vswhere.exe" -latest -products * -requires Microsoft.VisualStudio.Component.VC.Tools.x86.x64 -property installationPath`) do set "SE_VCVARS=%%i\VC\Auxiliary\Build\vcvars64.bat"
call "%SE_VCVARS%" >nul || exit /b 1
cd /d "%~dp0"
:build
if not exist out mkdir out
cl /nologo /c /O2 /W3 /utf-8 /Foout\cores3emu.obj runtime\cores3emu.c || exit /b 1
lib /nologo /OUT:out\CoreS3EmuRuntime.lib out\cores3emu.obj || exit /b 1
echo out\CoreS3EmuRuntime.lib
