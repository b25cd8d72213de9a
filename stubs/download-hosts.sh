#!/usr/bin/env bash
# Stand-in for the download hosts: the update channel (policies/update.json), the engine release
# (vendor/chromium-gost-release.json) and the installer sites (policies/installers.json). Builds
# what they serve in a temporary folder and serves it on 127.0.0.1:PORT (18733 by default):
#   chromium-gost.zip               the engine stand-in stubs/chrome.exe in a folder
#   CSPSetup.exe cadesplugin.exe rtDrivers.exe   installer stand-ins (MZ, 40000+ bytes)
#   version.json, gostbrowser-0.2.0.zip          the channel and its package, whose
#                                   payload/gostbrowser.exe only records that it was started
set -euo pipefail
port=${1:-18733}
stubs=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
python3 - "$dir" "$stubs/chrome.exe" <<'PY'
import hashlib, json, os, sys, zipfile
out, chrome = sys.argv[1], sys.argv[2]

def exe_entry(z, name, text):
    info = zipfile.ZipInfo(name)
    info.external_attr = 0o100755 << 16
    z.writestr(info, text)

with zipfile.ZipFile(os.path.join(out, "chromium-gost.zip"), "w") as z:
    exe_entry(z, "chromium-gost-stub/chrome.exe", open(chrome).read())
for name in ("CSPSetup.exe", "cadesplugin.exe", "rtDrivers.exe"):
    with open(os.path.join(out, name), "wb") as f:
        f.write(b"MZ" + name.encode() + bytes(40000))
package = "gostbrowser-0.2.0.zip"
with zipfile.ZipFile(os.path.join(out, package), "w") as z:
    exe_entry(z, "payload/gostbrowser.exe",
              '#!/bin/sh\necho "started $(date -u +%FT%TZ) $*" >> "$(dirname "$0")/started.log"\n')
data = open(os.path.join(out, package), "rb").read()
json.dump({"product": "gostbrowser", "version_name": "0.2.0", "version_code": 2, "channel": "stable",
           "notes_ru": "Новая сборка лаунчера",
           "installer": {"url": package, "sha256": hashlib.sha256(data).hexdigest(), "size_bytes": len(data)}},
          open(os.path.join(out, "version.json"), "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$dir"' EXIT
trap 'exit 0' INT TERM
wait $server
