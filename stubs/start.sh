#!/usr/bin/env bash
# Builds and starts the update agent under mono-service in the foreground, on the stand-in machine of
# stubs/run (made by setup.sh when missing): its registry, its event log folder, UNC paths
# (MONO_IOMAP=all) and the shutdown.exe stand-in on PATH. Ctrl+C or SIGTERM stops it.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
[ -d "$top/stubs/run" ] || bash "$top/stubs/setup.sh"
dotnet build "$top/UpdateAgent.slnx" -nologo -v q >/dev/null
export MONO_REGISTRY_PATH=$top/stubs/run/registry MONO_EVENTLOG_TYPE=local:$top/stubs/run/eventlog MONO_IOMAP=all PATH=$top/stubs/run/bin:$PATH
cd "$top/src/bin/Debug/net48"
rm -f "$top/stubs/run/service.lock"
exec mono-service --debug -l:"$top/stubs/run/service.lock" UpdateAgent.exe
