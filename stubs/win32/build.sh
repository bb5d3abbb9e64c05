#!/usr/bin/env bash
# Builds the Windows-DLL stand-in (win32.c) into lib/ under the three names the service imports.
# Needs gcc and libssl-dev. Use: LD_LIBRARY_PATH=<this folder>/lib
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -o lib/libcrypt32.dll.so win32.c -lcrypto
cp lib/libcrypt32.dll.so lib/libkernel32.dll.so
cp lib/libcrypt32.dll.so lib/libwtsapi32.dll.so
