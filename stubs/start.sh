#!/usr/bin/env bash
# Starts ValdeToer ONE's updater here with the stand-ins of stubs/: DOneUpdater and a
# ValdeToerOne.exe stand-in at 1.0.0.0 go to run/app, a 2.0.0.0 stand-in to run/release/x64,
# the update server stand-in serves run/release on 127.0.0.1:PORT (default 8765) and the
# beta settings point at it. The server keeps serving until Ctrl+C.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8765}
rm -rf run
dotnet build src -c Release -o run/app
dotnet build stubs/ValdeToerOne -c Release -o run/app
dotnet build stubs/ValdeToerOne -c Release -p:FileVersion=2.0.0.0 -o run/release/x64
mkdir -p ~/.mono/registry/CurrentUser/software/valdeto/valdetoerone
cat > ~/.mono/registry/CurrentUser/software/valdeto/valdetoerone/values.xml <<XML
<values><value name="beta" type="string">true</value><value name="betaURL" type="string">http://127.0.0.1:$port/</value></values>
XML
python3 stubs/update-server.py run/release 2.0.0.0 "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
(cd run/app && mono ValdeToerOne.exe)
wait
