#!/bin/bash
# The README's test command: builds, sets up the stand-ins, starts the hub stand-in and runs every
# test under a virtual display.
set -uo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/prepare.sh" || exit 1
[ -f "$here/hub.sh" ] && bash "$here/hub.sh" start
cd "$(dirname "$here")"
xvfb-run -a dotnet test ForeverLauncher.slnx --no-build -nologo "$@"; rc=$?
[ -f "$here/hub.sh" ] && bash "$here/hub.sh" stop
exit $rc
