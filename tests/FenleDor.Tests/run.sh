#!/usr/bin/env bash
# Builds the launcher and its tests, then runs them with xunit's console runner under Mono and
# Xvfb (dotnet test can't host net48 tests here). The launcher's own folder (launcher.json, the
# log, the banner cache) goes to a fresh XDG_DATA_HOME. Xvfb gets -noreset: without it, about 3
# runs in 100 could not open the display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -c Release -v q -nologo
out=bin/Release/net48
export XDG_DATA_HOME=$(mktemp -d)
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono "$(cat $out/runner.path)" "$out/FenleDor.Tests.dll" -parallel none "$@"
