#!/bin/sh
# Builds the win32 stand-ins beside this script: libuser32.so and libshcore.so.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libuser32.so user32.c
gcc -shared -fPIC -O2 -o libshcore.so shcore.c
