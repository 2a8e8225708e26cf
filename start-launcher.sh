#!/usr/bin/env bash
# Starts the launcher as a new user would, against the stand-ins in stubs/:
#   ./start-launcher.sh [AppName] (default DemoPos; PORT picks the site's port, default 8443)
# It builds, publishes release 1.0.0 of the POS stand-in (unless the site already has a release for
# that AppName), starts the update-site stand-in, installs UpdateWorker.exe into the install folder
# as an installer would, and runs Launcher.exe with mono on the present DISPLAY. All it makes lies
# under .run/: site/ (the update site), install/<AppName>/ (the install folder).
set -euo pipefail
app="${1:-DemoPos}"
repo="$(cd "$(dirname "$0")" && pwd)"
run="$repo/.run"
mkdir -p "$run"

dotnet build "$repo/Program.slnx" -nologo -v q

if [ ! -f "$run/site/$app/version.txt" ]; then
  rm -rf "$run/release-1.0.0" && mkdir -p "$run/release-1.0.0/App"
  cp "$repo"/stubs/POS/bin/Debug/net48/POS.* "$run/release-1.0.0/App/"
  python3 "$repo/stubs/update-server/publish.py" --root "$run/site" --app "$app" --version 1.0.0 \
    --from "$run/release-1.0.0" --description "first release"
fi

python3 "$repo/stubs/update-server/serve.py" --root "$run/site" --port "${PORT:-8443}" \
  > "$run/server.out" 2> "$run/server.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$run/server.out" ] && break; sleep 0.2; done
url="$(head -n 1 "$run/server.out")"
[ -n "$url" ] || { cat "$run/server.log"; exit 1; }

install="$run/install/$app"
mkdir -p "$install"
[ -f "$install/UpdateWorker.exe" ] || cp "$repo/002_UpdateSystem/bin/Debug/net48/UpdateWorker.exe" "$install/"

export LAUNCHER_UPDATE_ROOT_URL="$url" LAUNCHER_INSTALL_ROOT="$run/install"
mono "$repo/001_Launcher/bin/Debug/net48/Launcher.exe"
# The launcher exits as soon as it has started UpdateWorker, which still needs the site.
while pgrep -f "$install/UpdateWorker.exe" >/dev/null; do sleep 0.5; done
