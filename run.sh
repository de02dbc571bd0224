#!/bin/bash
# Starts NASBar here: under Xvfb with a tray host (trayer), in a loopback-only network namespace, with HOME in a
# scratch folder and settings pointing at the stand-ins of stubs/ (DSM on 127.0.0.1:5000/5001, licence server,
# update server, speed test). Options: --demo (demo mode, no NAS), --wizard (first run: intro and setup wizard, from
# settings that hold only the network map's Internet line);
# what follows goes to NASBar (.torrent paths, magnet or http links for the NAS);
# Stop it with the tray menu's Quit, or Ctrl+C.
set -e
cd "$(dirname "$0")"
dotnet build src -v q -nologo >/dev/null
dotnet build stubs/StandIns -v q -nologo >/dev/null
export RUN_DIR=$(mktemp -d) MODE=
case "$1" in --demo|--wizard) MODE=$1; shift;; esac
mkdir -p "$RUN_DIR/home/.config/NASBar" "$RUN_DIR/nas" "$RUN_DIR/updates"
if [ "$MODE" != "--wizard" ]; then
  pw=$(printf nasbar | base64)
  demo=false; [ "$MODE" = "--demo" ] && demo=true
  cat > "$RUN_DIR/home/.config/NASBar/settings.json" <<EOF
{"NasName":"DS-StandIn","LocalHost":"127.0.0.1","Port":5000,"Https":false,"User":"admin","PasswordEnc":"plain:$pw",
 "WizardDone":true,"IntroSeen":true,"Demo":$demo,"Notifications":true,
 "Network":["Internet, 127.0.0.1:5000, internet","NAS, 127.0.0.1:5000, nas, Internet"]}
EOF
else
  echo '{"Network":["Internet, 127.0.0.1:5000, internet"]}' > "$RUN_DIR/home/.config/NASBar/settings.json"
fi
exec unshare -n bash -c '
  trap "kill 0" EXIT INT TERM
  ip link set lo up
  export HOME=$RUN_DIR/home XDG_CONFIG_HOME=$RUN_DIR/home/.config MONO_IOMAP=all DISPLAY=:42
  export NASBAR_LS_API=http://127.0.0.1:5100/ NASBAR_UPDATE_URL=http://127.0.0.1:5200/latest.json
  export NASBAR_SPEEDTEST_URL=http://127.0.0.1:5300 NASBAR_QC_URL=http://127.0.0.1:5000/Serv.php
  export NASBAR_SSDP=127.0.0.1:1900 NASBAR_GATEWAY=127.0.0.254 NASBAR_SCAN_SUBNET=127.0.0.
  stand=stubs/StandIns/bin/Debug/net10.0/StandIns.dll
  Xvfb :42 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1
  trayer --edge top --align right --widthtype request --height 32 --SetDockType true >/dev/null 2>&1 &
  dotnet $stand dsm 5000 https=5001 user=admin pass=nasbar data=$RUN_DIR/nas queue=30 container=web:nginx:running >$RUN_DIR/dsm.log 2>&1 &
  dotnet $stand licenseserver 5100 >/dev/null 2>&1 &
  dotnet $stand updateserver 5200 $RUN_DIR/updates >/dev/null 2>&1 &
  dotnet $stand speedtest 5300 >/dev/null 2>&1 &
  sleep 3
  echo "NASBar is running on display :42 (settings and log in $RUN_DIR/home/.config/NASBar)"
  mono src/bin/Debug/net48/NASBar.exe --console "$@"
  # A new language restarts NASBar in a new process of this group: wait for that one too.
  while pgrep -g 0 -f "^[^ ]*mono" >/dev/null; do sleep 1; done' run "$@"
