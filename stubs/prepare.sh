#!/bin/bash
# Builds everything and sets up the stand-ins (run as root; idempotent): PowerShell, the hub's test
# CA and certificate, the signed installer, and the sample game folder.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"; repo="$(dirname "$here")"
cd "$repo"
[ -x "$here/.tools/pwsh" ] || dotnet tool install --tool-path "$here/.tools" PowerShell --version 7.6.10 >/dev/null
dotnet build ForeverLauncher.slnx -nologo -v q
for setup in CommunityHub Installer; do
  [ -f "$here/$setup/setup.sh" ] && bash "$here/$setup/setup.sh"
done
bash "$here/make-game-folder.sh" >/dev/null
