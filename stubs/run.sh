#!/usr/bin/env bash
# One run from a clean clone: builds, starts the print server stand-in (stubs/PrintServer) on the
# port that config.ini names, runs Backend.exe once on the PrintArgument.ini given, stops the stand-in.
# Usage: bash stubs/run.sh [PrintArgument.ini]     exit code: Backend.exe's
set -u
cd "$(dirname "$0")/.."
dotnet build Backend.sln -nologo -v q || exit 2
cd src/bin/Debug/net48
[ $# -gt 0 ] && cp "$1" PrintArgument.ini
port=$(sed -n 's/^ServerIP=.*:\([0-9][0-9]*\).*/\1/p' config.ini | tr -d '\r')
export MONO_IOMAP=all
mono PrintServer.exe printserver.json "$port" > printserver.log 2>&1 &
server=$!
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
mono Backend.exe
rc=$?
kill "$server"
echo "Backend.exe exited with $rc; logs: src/bin/Debug/net48/backend.log, printserver.log; jobs: src/bin/Debug/net48/jobs"
exit $rc
