#!/usr/bin/env bash
# Builds CaptureApp.exe, lays the stand-ins of stubs/ beside it and starts it under Xvfb (display
# $DISPLAY, :99 by default) with a notification area (trayer) and a window manager (flwm).
# `bash run.sh test` builds and runs the tests the same way, on an Xvfb display of their own and
# with a home folder of their own, where Mono keeps the registry (the program's settings).
set -e
cd "$(dirname "$0")"
project=CaptureApp.csproj
[ "${1-}" = test ] && project=tests/Tests.csproj
dotnet build "$project" -o out -nologo -v q
gcc -shared -fPIC -O2 -o out/libwin32.so stubs/win32.c -lX11 -lXtst -l:libgdiplus.so.0 -lpthread
gcc -shared -fPIC -DPIC -O2 -o out/libasound_module_pcm_capture.so stubs/sound.c -lasound
cp stubs/CaptureApp.exe.config out/
mkdir -p out/path out/runtime
cp stubs/record out/runtime/pythonw.exe
cp stubs/record out/path/explorer.exe
cp stubs/record out/path/xdg-open
export PATH="$PWD/out/path:$PATH" CAPTURE_LOG="$PWD/out/record.log" CAPTURE_SOUND="$PWD/out/sound.raw"
export ALSA_CONFIG_PATH="$PWD/stubs/asound.conf" ALSA_PLUGIN_DIR="$PWD/out" DISPLAY="${DISPLAY:-:99}"
if [ "${1-}" = test ]; then
	rm -f out/display
	Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>out/display &
	for i in $(seq 50); do [ -s out/display ] && break; sleep 0.1; done
	DISPLAY=":$(cat out/display)"
elif ! xdpyinfo >/dev/null 2>&1; then
	Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp &
	for i in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
fi
if [ -n "$(jobs -p)" ]; then
	trap 'kill $(jobs -p) 2>/dev/null' EXIT
	trayer --align right >/dev/null 2>&1 &
	flwm >/dev/null 2>&1 &
	sleep 1
fi
if [ "${1-}" = test ]; then
	packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
	mkdir -p out/home
	HOME="$PWD/out/home" mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" out/Tests.dll -parallel none -noshadow
else
	cd out && mono CaptureApp.exe
fi
