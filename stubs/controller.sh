#!/usr/bin/env bash
# Runs the update controller stand-in in the foreground: http://localhost:8080/ for the agent's calls and
# https://localhost:8443/files/ for the packages of stubs/run/files; every request is appended to
# stubs/run/record.jsonl. Ctrl+C stops it.
# Usage: bash stubs/controller.sh [--schedule stubs/run/schedules/NAME.json] [--refuse-bulk] [--refuse-status]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
exec mono "$stubs/ControllerStandIn/bin/Debug/net48/ControllerStandIn.exe" --port "${PORT:-8080}" --https-port "${HTTPS_PORT:-8443}" \
  --files "$stubs/run/files" --cert "$stubs/run/pki/server.cer" --key "$stubs/run/pki/server.pvk" --record "$stubs/run/record.jsonl" "$@"
