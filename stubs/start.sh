#!/bin/bash
# The README's start command: prepares the sample game folder, starts the hub stand-in and opens
# the launcher on it (from stubs/, so the PowerShell stand-in is found; explorer.exe on PATH).
set -uo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/prepare.sh" || exit 1
[ -f "$here/hub.sh" ] && bash "$here/hub.sh" start
cd "$here"; export PATH="$here:$PATH"
if [ -n "${DISPLAY:-}" ]; then mono .generated/Game/ForeverLauncher.exe "$@"; else xvfb-run -a mono .generated/Game/ForeverLauncher.exe "$@"; fi; rc=$?
[ -f "$here/hub.sh" ] && bash "$here/hub.sh" stop
exit $rc
