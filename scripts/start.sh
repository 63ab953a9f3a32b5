#!/usr/bin/env bash
# Starts, in the private network namespace "handouts", the web service stand-in on 127.0.0.1:8980
# (its state in .run/webserver-state.json) and the example host under Xvfb (display :42), with
# HOME and the event log under .run/. The host reads its commands from this terminal; quit ends
# everything.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
[ -f examples/HandoutsHost/bin/Release/net48/HandoutsHost.exe ] || dotnet build Ralvirix.Telnezo.Common.DLNA.slnx -c Release -nologo -v q

. scripts/netns.sh
run="$PWD/.run"
mkdir -p "$run"
make_netns handouts
trap drop_netns EXIT

in_netns "$run" Xvfb :42 -nolisten tcp >"$run/xvfb.log" 2>&1 &
in_netns "$run" mono stubs/HandoutsWebServer/bin/Release/net48/HandoutsWebServer.exe --port 8980 --state "$run/webserver-state.json" >"$run/webserver.log" 2>&1 &
sleep 1
echo "Web service stand-in: $run/webserver.log; event log: $run/eventlog; documents: $run/home"
echo "Tablets: bash scripts/tablet.sh <device id> <name> (registers under the plug-in's publisher id)"
in_netns "$run" env DISPLAY=:42 mono examples/HandoutsHost/bin/Release/net48/HandoutsHost.exe
