#!/usr/bin/env bash
# Runs the whole program on this machine with its stand-ins: builds, starts the web service
# stand-in, the program and the game stand-in with stubs/Game/example-segments.txt, shows what
# the program logged and what the web service stand-in received, then stops them all.
# The program's raw socket needs root.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build FFXIVMarketSense.slnx -nologo -v q
out=$(mktemp -d)
dotnet stubs/WebService/bin/Debug/net10.0/WebService.dll --urls http://127.0.0.1:5080 >"$out/web.log" 2>&1 &
web=$!
sleep 2
dotnet FFXIVMarketSense/bin/Debug/net10.0/FFXIVMarketSense.dll >"$out/program.log" 2>&1 &
program=$!
trap 'kill $program $web 2>/dev/null || true; wait' EXIT
sleep 3
stubs/Game/bin/Debug/net10.0/ffxiv stubs/Game/example-segments.txt 3
sleep 2
# SIGTERM stops the program as Ctrl+C does (a background job of a script ignores SIGINT).
kill $program
wait $program || true
echo "--- the program logged:"
cat "$out/program.log"
echo "--- the web service stand-in printed:"
cat "$out/web.log"
