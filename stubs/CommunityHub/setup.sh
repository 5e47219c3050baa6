#!/bin/bash
# Sets up the community hub stand-in (root; idempotent): a test CA (stubs/.generated/ca, also used
# by the installer's signing), a certificate for community-hub.example issued by it, the host name
# in /etc/hosts, the CA in the machine's trust store (Mono's store follows through cert-sync), and
# the hub built into stubs/.generated/CommunityHub.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"; gen="$(dirname "$here")/.generated"
ca="$gen/ca"; hub="$gen/hub"
mkdir -p "$ca" "$hub"
if [ ! -f "$ca/ca.key" ] || [ ! -f "$ca/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$ca/ca.key" -out "$ca/ca.crt" -days 3650 -subj "/CN=Forever Community Test CA" \
    -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
if ! openssl verify -CAfile "$ca/ca.crt" "$hub/hub.crt" >/dev/null 2>&1; then
  openssl req -newkey rsa:2048 -nodes -keyout "$hub/hub.key" -out "$hub/hub.csr" -subj "/CN=community-hub.example" 2>/dev/null
  openssl x509 -req -in "$hub/hub.csr" -CA "$ca/ca.crt" -CAkey "$ca/ca.key" -set_serial "0x$(openssl rand -hex 16)" -days 825 -out "$hub/hub.crt" \
    -extfile <(printf 'basicConstraints=CA:false\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:community-hub.example\n') 2>/dev/null
fi
grep -q '[[:space:]]community-hub\.example\([[:space:]]\|$\)' /etc/hosts || echo '127.0.0.1 community-hub.example' >> /etc/hosts
trusted=/usr/local/share/ca-certificates/forever-community-test-ca.crt
if ! cmp -s "$ca/ca.crt" "$trusted"; then
  cp "$ca/ca.crt" "$trusted"
  update-ca-certificates >/dev/null 2>&1
  # Mono keeps its own store; Debian's hook refreshes it, this covers a machine without the hook.
  command -v cert-sync >/dev/null && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
dll="$gen/CommunityHub/CommunityHub.dll"
[ "$dll" -nt "$here/Program.cs" ] && [ "$dll" -nt "$here/CommunityHub.csproj" ] || dotnet build "$here/CommunityHub.csproj" -c Release -o "$gen/CommunityHub" -nologo -v q >/dev/null
