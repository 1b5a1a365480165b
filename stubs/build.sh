#!/bin/sh
# Builds the native stand-ins into the folder given (beside the program that loads them):
# libwinmm.so for winmm.dll, libinpout32.so and libinpoutx64.so for the port driver.
set -e
here=$(dirname "$0")
out=${1:?usage: build.sh FOLDER}
mkdir -p "$out"
gcc -Wall -shared -fPIC -O2 -pthread -o "$out/libwinmm.so" "$here/winmm.c"
gcc -Wall -shared -fPIC -O2 -o "$out/libinpout32.so" "$here/inpout.c"
cp "$out/libinpout32.so" "$out/libinpoutx64.so"
