#!/usr/bin/env bash
# Builds everything, starts the stand-ins (Azurite's blob service and stubs/server) on 127.0.0.1,
# runs all tests, stops the stand-ins and exits with the tests' status.
set -eu
cd "$(dirname "$0")"

STUB_URL=${SLIDESHOW_STUB_URL:-http://127.0.0.1:5080}
work=$(mktemp -d)
# settings.json lives under ApplicationData, which is XDG_CONFIG_HOME here: keep it out of the user's folders.
export XDG_CONFIG_HOME="$work/config" SLIDESHOW_STUB_URL="$STUB_URL"
mkdir "$XDG_CONFIG_HOME"

[ -x stubs/azurite/node_modules/.bin/azurite-blob ] || npm ci --prefix stubs/azurite
dotnet build slideshow.sln
cc -shared -fPIC -o tests/bin/Debug/net10.0-windows/libwininet.dll.so stubs/wininet/wininet.c

wait_for() {
  for _ in $(seq 60); do curl -s -o /dev/null "$1" && return 0; sleep 1; done
  echo "no answer from $1" >&2; return 1
}
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait; rm -rf "$work"; }
trap stop EXIT

stubs/azurite/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 \
  --location "$work/azurite" --skipApiVersionCheck --disableTelemetry --silent &
pids+=($!)
wait_for http://127.0.0.1:10000

(cd stubs/server && exec dotnet bin/Debug/net10.0/slideshow.stubserver.dll --urls "$STUB_URL" --Logging:LogLevel:Default=Warning) &
pids+=($!)
wait_for "$STUB_URL/Slide/SlidesBySlideshowId?id=0"

dotnet test slideshow.sln --no-build
