#!/usr/bin/env bash
# Starts a tablet stand-in in the namespace of scripts/start.sh, registered under the newest
# publisher id that the web service stand-in minted (the configuration window's QR link mints it).
set -euo pipefail
cd "$(dirname "$0")/.."
[ $# -eq 2 ] || { echo "usage: bash scripts/tablet.sh <device id> <name>" >&2; exit 2; }
run="$PWD/.run"
publisher=$(grep -o 'Publisher [0-9a-f]* minted' "$run/webserver.log" | tail -1 | cut -d' ' -f2)
[ -n "$publisher" ] || { echo "No publisher id yet: open the configuration window (config) and click its QR link." >&2; exit 1; }
exec ip netns exec handouts mono stubs/Tablet/bin/Release/net48/Tablet.exe --device-id "$1" --name "$2" \
  --folder "$run/tablets/$1" --web http://127.0.0.1:8980/api --publisher "$publisher"
