#!/usr/bin/env bash
# Starts the updater as its users run it: in app/, beside Amouzesh.exe (the stand-in at 1.0.0.0,
# running), with the stand-in update server offering the stand-in at 2.0.0.0 on 127.0.0.1:PORT.
set -e
cd "$(dirname "$0")/.."
port=${PORT:-8765}
release=$(mktemp -d)
dotnet build src -o app
dotnet build stubs/Amouzesh -o app
dotnet build stubs/Amouzesh -p:FileVersion=2.0.0.0 -o "$release"
stubs/update-server.sh "$release/Amouzesh.exe" 2.0.0.0 "$port" &
server=$!
trap 'kill $server $amouzesh 2>/dev/null; rm -rf "$release"' EXIT
sed -i "s|key=\"UpdateUrl\" value=\"[^\"]*\"|key=\"UpdateUrl\" value=\"http://127.0.0.1:$port/AppsUpdate/main/\"|" app/updater.exe.config
cd app
cp "$(command -v mono-sgen)" Amouzesh
./Amouzesh Amouzesh.exe &
amouzesh=$!
mono updater.exe
