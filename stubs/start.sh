#!/bin/bash
# Starts the program under Mono as a driver would run it, with the stand-ins: pcscd with the
# vsmartcard-vpcd reader, the card stand-in holding stubs/sample.ddd, and the sync-server
# stand-in, with the program's Server setting pointed at it. Uses xvfb-run and trayer when there
# is no display.
#   bash stubs/start.sh [program arguments]
set -euo pipefail
cd "$(dirname "$0")/.."
port=${SYNC_PORT:-8089}
pgrep -x pcscd >/dev/null || pcscd
python3 stubs/sync_server.py "$port" &
server=$!
python3 stubs/card.py stubs/sample.ddd &
card=$!
trap 'kill $server $card' EXIT

data="$HOME/.local/share/HGV Card Reader"
mkdir -p "$data"
python3 - "$data/settings.json" "http://127.0.0.1:$port" <<'PY'
import json, sys
try:
    settings = json.load(open(sys.argv[1]))
except (OSError, ValueError):
    settings = {}
settings["Server"] = sys.argv[2]
json.dump(settings, open(sys.argv[1], "w"), indent=2)
PY

dotnet build src/HgvCardReader.csproj
run=(mono src/bin/Debug/net48/HgvCardReader.exe "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; exit; fi
# Xvfb has no system tray, so trayer (a small tray at the top right) holds the tray icon.
xvfb-run -a -s "-screen 0 1280x1024x24" \
    bash -c 'trayer --edge top --align right --widthtype request --height 32 & exec "$@"' tray "${run[@]}"
