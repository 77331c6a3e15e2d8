#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds the launcher and the game-client stand-in,
# publishes sample content (the stand-in as Client/ClassicUO.exe, a small Source/tiledata.mul, one
# banner image) with publish.py, serves it on a free loopback port and opens the launcher with
# --url pointing there, on $DISPLAY or, without one, under xvfb-run. Extra arguments go to the
# launcher (e.g. --install DIR). Set ZSTD=1 to publish zstd-compressed files.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -v q -nologo
dotnet build stubs/ClassicUO -c Release -v q -nologo

work=$(mktemp -d)
mkdir -p "$work/content/Client" "$work/content/Source"
cp stubs/ClassicUO/bin/Release/net48/ClassicUO.exe "$work/content/Client/"
head -c 65536 /dev/urandom > "$work/content/Source/tiledata.mul"
python3 stubs/publish.py --content "$work/content" --out "$work/site" --publish 1 \
    --description "Sample content" --notes "Published by stubs/publish.py" \
    --banner src/Skin/btn_play.png ${ZSTD:+--zstd}

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$work/site" >"$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1

launch=(mono src/bin/Release/net48/FenleDor.exe --url "http://127.0.0.1:$port/" "$@")
if [ -n "${DISPLAY:-}" ]; then "${launch[@]}"; else xvfb-run -a "${launch[@]}"; fi
