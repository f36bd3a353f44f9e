#!/usr/bin/env bash
# Starts the stand-ins on loopback, runs the given command with HTTP_PROXY pointed at the realm list
# stand-in, and stops them after it: stubs/StandIns (realm list web server on port 18080, auth and
# realm server on realmlist.xml's AuthServer port) and the patch server, pyftpdlib serving stubs/patch
# with realmlist.xml's PatchServer port, PatchUser and PatchPass. Usage: bash stubs/run.sh COMMAND...
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
setting() { sed -n "s:.*<$1>\(.*\)</$1>.*:\1:p" "$stubs/realmlist.xml"; }

dotnet build "$stubs/StandIns" -nologo -v q
dotnet "$stubs/StandIns/bin/Debug/net10.0/StandIns.dll" "$stubs" 18080 &
servers=$!
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$(setting PatchServer | cut -d: -f2)" \
    -u "$(setting PatchUser)" -P "$(setting PatchPass)" -d "$stubs/patch" >/dev/null 2>&1 &
servers="$servers $!"
trap 'kill $servers' EXIT

for port in 18080 "$(setting AuthServer | cut -d: -f2)" "$(setting PatchServer | cut -d: -f2)"; do
    timeout 60 bash -c "until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done"
done
HTTP_PROXY=http://127.0.0.1:18080 "$@"
