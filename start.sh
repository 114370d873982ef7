#!/usr/bin/env bash
# Starts DraveVio under Mono with the stubs' MariaDB, a display (Xvfb :99 unless DISPLAY is set)
# and a tray host (trayer). config.json lands in "./C:\Checkpoint/" under this folder.
set -eu
cd "$(dirname "$0")"
bash stubs/db.sh
dotnet build src -nologo -v q -clp:ErrorsOnly
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
pgrep -x trayer >/dev/null || { trayer --edge bottom --align right --widthtype pixel --width 120 --height 32 >/dev/null 2>&1 & }
exec mono src/bin/Debug/net48/DraveVio.exe
