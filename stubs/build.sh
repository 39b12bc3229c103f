#!/bin/bash
# Builds the stand-ins that are not .NET projects: libuser32.so from user32.c.
set -e
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -o build/libuser32.so user32.c
