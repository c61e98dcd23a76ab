#!/usr/bin/env bash
# Stand-in printer for the print tray app: starts a local CUPS daemon (if none runs) with one queue
# that prints into /dev/null. `lpstat -W completed -o` then lists what was printed.
# Usage: start-cups.sh [QUEUE]   (default queue AnhangExporter_PDF; queue names take no spaces)
set -e
queue="${1:-AnhangExporter_PDF}"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
grep -q "^FileDevice Yes" /etc/cups/cups-files.conf || echo "FileDevice Yes" | $SUDO tee -a /etc/cups/cups-files.conf >/dev/null
pgrep -x cupsd >/dev/null || $SUDO cupsd
for _ in $(seq 1 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
$SUDO lpadmin -p "$queue" -E -v file:///dev/null
echo "CUPS queue $queue ready"
