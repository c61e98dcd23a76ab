#!/usr/bin/env bash
# Builds the whole solution and runs the xunit tests under Mono (installs what is missing).
set -e
cd "$(dirname "$0")/.."
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
need=""
command -v mono >/dev/null || need="$need mono-complete"
command -v xvfb-run >/dev/null || need="$need xvfb"
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || need="$need python3 python3-aiosmtpd"
command -v cupsd >/dev/null && command -v lpadmin >/dev/null || need="$need cups-daemon cups-client"
locale -a 2>/dev/null | grep -qi '^de_DE.utf8' || need="$need locales"
if [ -n "$need" ]; then $SUDO apt-get update -qq && $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need; fi
if ! locale -a | grep -qi '^de_DE.utf8'; then
  $SUDO sed -i 's/^# *de_DE.UTF-8/de_DE.UTF-8/' /etc/locale.gen && $SUDO locale-gen >/dev/null
fi
bash stubs/cups/start-cups.sh >/dev/null
dotnet build AnhangExporter.slnx -c Release -nologo -v q
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}" LANG=de_DE.UTF-8
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
run=(mono "$runner" tests/bin/Release/net48/AnhangExporter.Tests.dll -noshadow)
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${run[@]}"; else "${run[@]}"; fi
