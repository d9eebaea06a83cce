#!/usr/bin/env bash
# Starts the program here against the stand-ins: builds it, lays out a sample practice PC in
# run/ (the program's Windows paths are files of those literal names there, as NOTES.md says),
# starts the stand-in update server (stubs/update_server.py) as the program's HTTP proxy and a
# stand-in A3DataClient process, then runs the program under Xvfb.
# usage: ./run.sh [showui] [qateam] [retries=N]
set -eu
top=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8765}
dotnet build "$top/src" -v q -nologo
rm -rf "$top/run" && mkdir -p "$top/run" && cd "$top/run"
printf '[Practice]\r\nPractice Code=b82001\r\n' > 'C:\EvmeriaShared\SelvoTo\Evmeria.ini'
printf 'ClinicalSystemsID=20\r\n' > 'C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini'
printf '[Settings]\r\nPollServerMinutes=60\r\nNextConnection=%s\r\n' "$(date +'%d/%m/%Y %H:%M:%S')" \
  > 'C:\Program Files\Selvoto\A3\Practice1\A3DataClient.INI'
printf 'LIVE-A3DataClientUpdate:1.0.0.0\nPILOT-A3DataClientUpdate:1.1.0.0\n' > versions.txt
python3 "$top/stubs/update_server.py" "$port" versions.txt reports.txt 2> server.log &
server=$!
cp /bin/sleep A3DataClient
./A3DataClient 3600 &
a3=$!
trap 'kill $server $a3 2>/dev/null || true' EXIT
sleep 1
LANG=en_GB.UTF-8 XDG_DATA_HOME="$top/run" http_proxy="http://127.0.0.1:$port" \
  xvfb-run -a mono "$top/src/bin/Debug/net48/A3DataClientUpdate.exe" "$@" || true
echo "== A3DataClient.INI now:"; cat 'C:\Program Files\Selvoto\A3\Practice1\A3DataClient.INI'
echo "== reports received (run/reports.txt):"; cat reports.txt 2>/dev/null || echo none
echo "== log: src/bin/Debug/net48\\A3DataClientUpdate.log"
