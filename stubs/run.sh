#!/usr/bin/env bash
# One run from a clean clone: builds, starts the print server stand-in (stubs/PrintServer) on the
# port that config.ini names and, as a client session keeps it running, the notify program's
# stand-in (stubs/printhubnotify); runs Backend.exe once on the PrintArgument.ini given; stops both.
# Usage: bash stubs/run.sh [PrintArgument.ini]     exit code: Backend.exe's
set -u
cd "$(dirname "$0")/.."
dotnet build Backend.sln -nologo -v q || exit 2
cd src/bin/Debug/net48
[ $# -gt 0 ] && cp "$1" PrintArgument.ini
port=$(sed -n 's/^ServerIP=.*:\([0-9][0-9]*\).*/\1/p' config.ini | tr -d '\r')
export MONO_IOMAP=all
wait_port() { for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.2; done; }
mono PrintServer.exe printserver.json "$port" > printserver.log 2>&1 &
server=$!
wait_port "$port"
./printhubnotify.exe &
notify=$!
wait_port 50000
mono Backend.exe
rc=$?
sleep 0.5
kill "$notify" "$server"
echo "Backend.exe exited with $rc; in src/bin/Debug/net48: backend.log, printserver.log, notify-messages.log, jobs/"
exit $rc
