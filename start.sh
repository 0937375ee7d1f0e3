#!/bin/sh
# Lays out the program folder (Start.exe, App/, the engine and installer stand-ins from stubs/) in
# dist/CalbeRel, or in the folder given, and starts Start.exe under Mono; under Xvfb where there is
# no display, kept until the program closes.
set -e
cd "$(dirname "$0")"
root="$(realpath -m "${1:-dist/CalbeRel}")"
dotnet build CalbeRel -c Release -o "$root/App"
dotnet build Start -c Release -o "$root"
cp -r stubs/system_core stubs/*.sh "$root/"
cd "$root"
run='mono Start.exe && sleep 2 && while pgrep -f "$PWD/App/CalbeRel.exe" >/dev/null; do sleep 1; done'
if [ -n "$DISPLAY" ]; then sh -c "$run"; else xvfb-run -a -s "-screen 0 1440x900x24" sh -c "$run"; fi
