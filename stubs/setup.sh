#!/usr/bin/env bash
# Stand-in host setup: installs, only where missing, the Debian packages that the build, the tests
# and the start need, starts the CUPS spooler and adds the two test queues, Receipt and Office,
# whose device is the posfile backend beside this script (each job is appended to
# /var/tmp/pos-printers/<queue>). Idempotent, asks nothing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
packages=(mono-complete libgdiplus cups cups-client gcc)
missing=()
for p in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends "${missing[@]}"
fi

install -m 0700 "$here/posfile-backend" /usr/lib/cups/backend/posfile
mkdir -p /var/tmp/pos-printers
running() { [ "$(lpstat -r 2>/dev/null)" = "scheduler is running" ]; }
running || cupsd
for i in $(seq 100); do running && break; sleep 0.2; done
add_queue() {
  lpstat -p "$1" >/dev/null 2>&1 && return
  lpadmin -p "$1" -E -v "posfile:/var/tmp/pos-printers/$1" -D "$2" -L "$3" -o printer-is-shared=false
}
add_queue Receipt "Receipt printer" "Front counter"
add_queue Office "Office printer" "Back office"
lpadmin -d Receipt
