#!/bin/bash
# Starts the community hub stand-in (built by CommunityHub/setup.sh) in the background and waits
# until /health answers, or stops it: bash stubs/hub.sh start|stop. Its output goes to
# stubs/.generated/hub.log.
here="$(cd "$(dirname "$0")" && pwd)"; gen="$here/.generated"; pid="$gen/hub.pid"
case "${1:-}" in
  start)
    bash "$0" stop
    dotnet "$gen/CommunityHub/CommunityHub.dll" > "$gen/hub.log" 2>&1 &
    echo $! > "$pid"
    for _ in $(seq 150); do
      curl -sf --cacert "$gen/ca/ca.crt" https://community-hub.example/health >/dev/null && exit 0
      sleep 0.2
    done
    echo "The community hub stand-in did not start; see $gen/hub.log" >&2; exit 1;;
  stop)
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"; exit 0;;
  *) echo "usage: hub.sh start|stop" >&2; exit 2;;
esac
