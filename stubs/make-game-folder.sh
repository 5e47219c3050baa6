#!/bin/bash
# Stand-in for an installed community game: makes a sample game folder (DEST, default
# stubs/.generated/Game) from the launcher's build output, the score codec's build output and the
# game stand-ins in stubs/Game, with manifests that hold the files' real hashes.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"; repo="$(dirname "$here")"
dest="${1:-$here/.generated/Game}"
launcher="$repo/ForeverLauncher/bin/Debug/net48"
codec="$repo/TMForever.ScoreCodec/bin/Debug/net48"
[ -f "$launcher/Launcher-integrity.json" ] || { echo "Build the solution first." >&2; exit 1; }
rm -rf "$dest"; mkdir -p "$dest"
cp -r "$launcher/." "$dest/"
[ -d "$codec" ] && cp -r "$codec/." "$dest/"
[ -d "$here/Game" ] && cp -p "$here/Game/"*.exe "$dest/" 2>/dev/null || true
sha() { sha256sum "$1" | cut -d' ' -f1; }
helpers=""
[ -f "$dest/TMForever.ScoreCodec.exe" ] && helpers="\"TMForever.ScoreCodec.exe\":\"$(sha "$dest/TMForever.ScoreCodec.exe")\""
printf '{"master":"master.tm-hub.org","version":"2026.10.31.14","helpers":{%s}}\n' "$helpers" > "$dest/EvnoZo-files.json"
rows=""
for f in TmForever.exe TmForever-Classic.exe TmForeverLauncher.exe TMForever.ScoreCodec.exe; do
  [ -f "$dest/$f" ] && rows="$rows${rows:+,}{\"path\":\"$f\",\"sha256\":\"$(sha "$dest/$f")\"}"
done
printf '{"files":[%s]}\n' "$rows" > "$dest/EvnoZo-content.json"
printf '[Community]\r\nFamily=ForeverCommunity\r\nStatus=complete\r\n' > "$dest/community-install.ini"
echo "$dest"
