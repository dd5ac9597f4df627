#!/usr/bin/env bash
# Starts the RalsaRix server stand-in on 127.0.0.1 and the app on the phone stand-in against it.
# The phone's storage (RalsaRix.db) is .phone/ at the top of the repo, so a second start finds the registration.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${RALSARIX_PORT:-5080}
dotnet build stubs/RalsaRixServer/RalsaRixServer.csproj -nologo -v q >/dev/null
dotnet build NorriLio.Android/NorriLio.Android.csproj -nologo -v q >/dev/null
dotnet stubs/RalsaRixServer/bin/Debug/net10.0/RalsaRixServer.dll "$port" > >(sed -u 's/^/[server] /') 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
mkdir -p .phone
export XDG_DOCUMENTS_DIR=$PWD/.phone RALSARIX_URL=http://127.0.0.1:$port
sleep 1
dotnet NorriLio.Android/bin/Debug/net10.0/NorriLio.Android.dll
