#!/bin/sh
# Stands for the QualeNia 1.1.0 release on the stable Linux channel: its installer writes
# installed.txt with its version into the data folder instead of installing anything.
dir="${XDG_DATA_HOME:-$HOME/.local/share}/QualeNia"
mkdir -p "$dir"
echo 1.1.0 > "$dir/installed.txt"
echo "QualeNia 1.1.0 installer: wrote $dir/installed.txt"
