#!/bin/bash
# Sets up the community installer stand-in (idempotent): builds it into stubs/.generated/Installer/build,
# issues a code-signing certificate CN=EvnoZo from the hub's test CA (stubs/.generated/ca, made by
# CommunityHub/setup.sh) and signs the exe with osslsigncode (sha256) to
# stubs/.generated/Installer/ForeverCommunitySetup.exe, which the hub stand-in offers as the update.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"; gen="$(dirname "$here")/.generated"
ca="$gen/ca"; out="$gen/Installer"; exe="$out/build/ForeverCommunitySetup.exe"; signed="$out/ForeverCommunitySetup.exe"
[ -f "$ca/ca.key" ] || { echo "The hub's test CA is missing: run stubs/CommunityHub/setup.sh first." >&2; exit 1; }
mkdir -p "$out"
[ "$exe" -nt "$here/Setup.cs" ] && [ "$exe" -nt "$here/Installer.csproj" ] || dotnet build "$here/Installer.csproj" -o "$out/build" -nologo -v q >/dev/null
if ! openssl verify -CAfile "$ca/ca.crt" "$out/evnozo.crt" >/dev/null 2>&1; then
  openssl req -newkey rsa:2048 -nodes -keyout "$out/evnozo.key" -out "$out/evnozo.csr" -subj "/CN=EvnoZo" 2>/dev/null
  openssl x509 -req -in "$out/evnozo.csr" -CA "$ca/ca.crt" -CAkey "$ca/ca.key" -set_serial "0x$(openssl rand -hex 16)" -days 825 -out "$out/evnozo.crt" \
    -extfile <(printf 'basicConstraints=CA:false\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n') 2>/dev/null
fi
if [ ! "$signed" -nt "$exe" ] || [ ! "$signed" -nt "$out/evnozo.crt" ]; then
  rm -f "$signed"
  osslsigncode sign -certs "$out/evnozo.crt" -key "$out/evnozo.key" -h sha256 -in "$exe" -out "$signed" >/dev/null
fi
