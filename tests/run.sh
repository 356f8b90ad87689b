#!/usr/bin/env bash
# Builds and runs all tests: starts the stand-ins (stubs/standins.sh) on ports of their own,
# runs dotnet test with them, and stops them again.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
export CALVOTOR_STANDINS=$(mktemp -d /tmp/calvotor-test.XXXXXX)
bash "$top/stubs/standins.sh" start "$CALVOTOR_STANDINS" 13389 18081 12525 || exit 1
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$CALVOTOR_STANDINS/eventlog" dotnet test "$top/tests/CalvoTor.Tests" "$@"
status=$?
bash "$top/stubs/standins.sh" stop "$CALVOTOR_STANDINS"
exit $status
