#!/bin/sh
# Builds MelleMex, starts the CRM service stand-in with the sample data, registers the add-in and
# runs the Outlook host with the given account (the sample account by default). The stand-in stops
# when the host ends. Without a display: xvfb-run -a ./start.sh
set -e
cd "$(dirname "$0")"
dotnet build MelleMex.sln -nologo -v q
PORT=${PORT:-8080}
mono stubs/CrmServer/bin/Debug/net48/CrmServer.exe stubs/CrmServer/sample-data.json "$PORT" &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 1
HOST=example/OutlookHost/bin/Debug/net48/OutlookHost.exe
mono $HOST register src/bin/Debug/net48/MelleMex.dll
http_proxy=http://127.0.0.1:$PORT mono $HOST "${1:-user@example.com}"
