#!/bin/sh
# Builds and starts the bar with its stand-ins. Type protocol lines; the JSON answers come on
# standard output, and the build's messages on standard error. Without DISPLAY it starts Xvfb :99.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11
dotnet build src >&2
export LD_LIBRARY_PATH="$PWD/stubs/user32" PATH="$PWD/stubs:$PATH"
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 1
fi
exec mono src/bin/Debug/net48/OverlayStateForm.exe
