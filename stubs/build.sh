#!/usr/bin/env bash
# Builds the ComPortCleaner stand-in for the Windows device DLLs (winapi.c) as one library under the
# three names that .NET looks for on Linux, so the device list loaded once serves every call.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wextra -o libsetupapi.dll.so winapi.c
ln -sf libsetupapi.dll.so libcfgmgr32.dll.so
ln -sf libsetupapi.dll.so libadvapi32.dll.so
