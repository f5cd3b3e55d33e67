#!/usr/bin/env bash
# Builds the stand-ins for the Windows APIs that Mono lacks into stubs/bin: put that folder on
# LD_LIBRARY_PATH (Mono loads user32.dll as libuser32.so) and on PATH (osk).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -O2 -shared -fPIC -o bin/libuser32.so user32.c -lX11
gcc -O2 -shared -fPIC -o bin/libsetupapi.so setupapi.c
gcc -O2 -shared -fPIC -o bin/libwinspool.Drv.so winspool.c
gcc -O2 -o bin/osk osk.c
