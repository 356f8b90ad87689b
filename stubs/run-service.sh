#!/usr/bin/env bash
# Builds CalvoTor, starts the stand-ins (standins.sh) on 3389 (LDAP), 18080 (upload) and 2525
# (SMTP) with their files under /tmp/calvotor-standins, and runs the service in the foreground
# under mono-service with the config given (default: the sample beside the exe; "--ini": no
# config parameter, so that OnStart takes CalvoTor.ini's AlternativeConfigFileName).
# Ctrl-C or SIGTERM stops the service (OnStop), then the stand-ins.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dir=/tmp/calvotor-standins
exe="$top/src/CalvoTor/bin/Debug/net48/CalvoTor.exe"
dotnet build "$top/src/CalvoTor" -v q -nologo
bash "$top/stubs/standins.sh" stop "$dir"
bash "$top/stubs/standins.sh" start "$dir" 3389 18080 2525
mkdir -p "$dir/eventlog"
rm -f "$dir/CalvoTor.lock"
config=""
[ "${1:-}" = "--ini" ] || config=$(realpath "${1:-$(dirname "$exe")/CalvoTorConfig.xml}")
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$dir/eventlog" \
  mono-service --no-daemon -l:"$dir/CalvoTor.lock" "$exe" $config &
service=$!
trap 'kill -TERM $service 2>/dev/null || true' INT TERM
wait $service || wait $service || true
bash "$top/stubs/standins.sh" stop "$dir"
