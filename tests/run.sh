#!/bin/bash
# Builds NASBar, the stand-ins and the tests, then runs the tests under Mono and Xvfb inside a
# loopback-only network namespace, with HOME in a scratch folder (the real settings stay untouched).
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/StandIns -v q -nologo
dotnet build tests/NASBar.Tests -v q -nologo
scratch=$(mktemp -d)
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" HOME="$scratch" XDG_CONFIG_HOME="$scratch/.config" MONO_IOMAP=all
# The code's fixed addresses (licence server, QuickConnect, SSDP, gateway, LAN scan, speed test) point at this machine.
export NASBAR_LS_API=http://127.0.0.1:9/ NASBAR_QC_URL=http://127.0.0.1:9/Serv.php NASBAR_SPEEDTEST_URL=http://127.0.0.1:9
export NASBAR_SSDP=127.0.0.1:9 NASBAR_GATEWAY=127.0.0.254 NASBAR_SCAN_SUBNET=127.0.0.
unshare -n sh -c 'ip link set lo up && xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/NASBar.Tests --no-build -nologo "$@"' run "$@"
