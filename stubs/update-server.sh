#!/usr/bin/env bash
# Stand-in for the ARK Live update server: builds the app stand-in (stubs/ArkLive.Native), packs it
# with native-web/index.html and an empty Microsoft.Web.WebView2.Core.dll placeholder into
# downloads/ark-live-runtime.zip beside its .sha256, and serves them on 127.0.0.1.
# Usage: stubs/update-server.sh [port]   (8765 when none is given)
set -euo pipefail
port="${1:-8765}"
here="$(cd "$(dirname "$0")" && pwd)"
root="$(mktemp -d "${TMPDIR:-/tmp}/ark-live-update-server.XXXXXX")"
dotnet build "$here/ArkLive.Native/ArkLive.Native.csproj" -nologo -v q -o "$root/runtime" >&2
rm -f "$root"/runtime/*.pdb
mkdir -p "$root/runtime/native-web" "$root/downloads"
echo '<!doctype html><meta charset="utf-8"><title>ARK Live</title><p>ARK Live</p>' > "$root/runtime/native-web/index.html"
: > "$root/runtime/Microsoft.Web.WebView2.Core.dll"
(cd "$root/runtime" && zip -qr "$root/downloads/ark-live-runtime.zip" .)
(cd "$root/downloads" && sha256sum ark-live-runtime.zip > ark-live-runtime.zip.sha256)
echo "folder: $root"
echo "ARK_LIVE_RUNTIME_URL=http://127.0.0.1:$port/downloads/ark-live-runtime.zip"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
