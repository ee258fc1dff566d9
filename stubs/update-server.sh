#!/usr/bin/env bash
# Stand-in for the Amouzesh update server: serves AppsUpdate/main/Release.exe (a copy of
# RELEASE_FILE) and AmUp (line 1: VERSION; line 2: the SHA-1 of the release in uppercase hex)
# on 127.0.0.1:PORT until it is ended.
# Usage: stubs/update-server.sh RELEASE_FILE VERSION PORT
set -e
root=$(mktemp -d)
mkdir -p "$root/AppsUpdate/main"
cp "$1" "$root/AppsUpdate/main/Release.exe"
{ echo "$2"; sha1sum "$1" | cut -d' ' -f1 | tr a-f A-F; } > "$root/AppsUpdate/main/AmUp"
python3 -m http.server --bind 127.0.0.1 --directory "$root" "$3" &
trap 'kill $!; rm -rf "$root"' EXIT
trap exit INT TERM
wait
