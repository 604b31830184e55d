#!/bin/bash
# Starts the receiver with its stand-ins: the panel on 127.0.0.1 (sample deliveries, its activation code
# printed here) and the Win32 library, on the current display. PANEL_DATA, PANEL_PORT and PANEL_RATE
# (bytes per second per connection) change the panel's folder, port and speed.
set -e
cd "$(dirname "$0")/.."
bash build.sh
DATA=${PANEL_DATA:-$PWD/bin/panel} PORT=${PANEL_PORT:-8765}
python3 stubs/panel.py --data "$DATA" --port "$PORT" --sample 3 --rate "${PANEL_RATE:-1048576}" & PANEL=$!
trap 'kill $PANEL' EXIT
sleep 1
ZALVILIA_GATEWAY=http://127.0.0.1:$PORT LD_PRELOAD=$PWD/stubs/libcrypt32.so LD_LIBRARY_PATH=$PWD/stubs mono bin/Debug/net48/ZALVILIA-Receptor.exe "$@"
