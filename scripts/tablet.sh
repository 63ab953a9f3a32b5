#!/usr/bin/env bash
# Starts a tablet stand-in in the namespace of scripts/start.sh, registered under the publisher id
# that the plug-in stored (the configuration window's QR link mints it at the web service stand-in).
set -euo pipefail
cd "$(dirname "$0")/.."
[ $# -eq 2 ] || { echo "usage: bash scripts/tablet.sh <device id> <name>" >&2; exit 2; }
run="$PWD/.run"
settings="$run/home/.local/share/Ralvirix/TELNEZO Handouts/Settings/HandoutsContent.sdf"
publisher=$(sqlite3 -readonly "$settings" "select SettingValue from HandoutsSettings where SettingId = 'Handouts.PublisherId'" 2>/dev/null || true)
[ -n "$publisher" ] || { echo "No publisher id yet: open the configuration window (config) and click its QR link." >&2; exit 1; }
exec ip netns exec handouts mono stubs/Tablet/bin/Release/net48/Tablet.exe --device-id "$1" --name "$2" \
  --folder "$run/tablets/$1" --web http://127.0.0.1:8980/api --publisher "$publisher"
