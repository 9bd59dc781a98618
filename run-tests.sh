#!/bin/sh
# Builds the program, its user32 stand-in and the tests, then runs the tests under Xvfb.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11
dotnet build tests
export LD_LIBRARY_PATH="$PWD/stubs/user32" PATH="$PWD/stubs:$PATH"
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/OverlayStateForm.Tests.dll -parallel none -noshadow
