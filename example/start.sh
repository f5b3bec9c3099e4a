#!/usr/bin/env bash
# Starts the SQL Server stand-in of stubs/ on the port that example/App.config names, with its data
# folder outside the repo (IEDP_DATA, else ~/.iedp-standin), then the example on the form named
# (backup or restore); stops the stand-in when the example exits.
set -eu
cd "$(dirname "$0")/.."
port=$(grep -o '127\.0\.0\.1,[0-9]*' example/App.config | cut -d, -f2)
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe "$port" "${IEDP_DATA:-$HOME/.iedp-standin}" &
trap 'kill $!' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
MONO_IOMAP=all mono example/bin/Debug/net48/Example.exe "$@"
