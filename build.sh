#!/bin/bash
# Installs what is missing (Debian: mono-complete, xvfb), builds the Win32 stand-in and the receiver;
# with "test", runs the tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null && command -v xvfb-run >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth; }
gcc -shared -fPIC -O2 -o stubs/libcrypt32.so stubs/win32.c
dotnet build -nologo -v q ZALVILIA-Receptor.csproj
if [ "$1" = test ]; then LD_PRELOAD=$PWD/stubs/libcrypt32.so LD_LIBRARY_PATH=$PWD/stubs xvfb-run -a dotnet test tests; fi
