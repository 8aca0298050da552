#!/bin/sh
# Starts pptCompress60.exe under Mono with Magick.Native loaded first, so its GLib and libgdiplus's do not collide.
dir=$(dirname "$0")
case $(uname -m) in aarch64|arm64) arch=arm64;; *) arch=x64;; esac
LD_PRELOAD="$dir/libMagick.Native-Q8-$arch.dll.so" exec mono "$dir/pptCompress60.exe" "$@"
