#!/usr/bin/env bash
# Runs a command under the stand-ins: builds the stand-in game's jars, starts stubs/Web, waits
# until it answers, runs the command with HTTPS_PROXY, SSL_CERT_FILE and SOLROMEX_API_URL pointing
# at it, then stops the server and exits with the command's status.
# Usage: bash stubs/run.sh COMMAND [ARGS...]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
build="$here/Minecraft/build"
state="$(mktemp -d)"

# The game's client jar, and authlib-injector's stand-in: the same class as a Java agent, padded
# past the 100,000 bytes that AuthlibInjectorService requires.
rm -rf "$build" && mkdir -p "$build/classes" "$build/padding"
javac -d "$build/classes" "$here/Minecraft/StubGame.java"
jar --create --file "$build/client.jar" -C "$build/classes" .
head -c 120000 /dev/zero > "$build/padding/padding.bin"
printf 'Premain-Class: StubGame\n' > "$build/agent.mf"
jar --create --no-compress --file "$build/authlib-injector.jar" --manifest "$build/agent.mf" -C "$build/classes" . -C "$build/padding" .

dotnet build "$here/Web/StubWeb.csproj" -nologo -v quiet
dotnet "$here/Web/bin/Debug/net10.0/StubWeb.dll" "$build" "$state" > "$state/web.log" 2>&1 &
pid=$!
trap 'kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; rm -rf "$state"' EXIT

for _ in $(seq 1 300); do
    [ -f "$state/ports" ] && break
    kill -0 "$pid" 2>/dev/null || { cat "$state/web.log"; exit 1; }
    sleep 0.1
done
. "$state/ports"
curl -s -o /dev/null --retry 20 --retry-connrefused --retry-delay 1 "http://127.0.0.1:$CLOUD_PORT/"

export HTTPS_PROXY="http://127.0.0.1:$RELAY_PORT" SSL_CERT_FILE="$state/ca.pem" NO_PROXY="127.0.0.1,localhost"
export SOLROMEX_API_URL="http://127.0.0.1:$CLOUD_PORT/api"
"$@"
