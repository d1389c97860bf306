#!/usr/bin/env bash
# Starts the device stand-in (stubs/VsxDevice) and then the host example (example/) against it, and prints each step.
#   bash start.sh [address]      (default 127.0.0.1; needs root and `ip` from iproute2)
# Both run inside a fresh network namespace that has loopback alone (the driver's lookup broadcasts), removed at the end.
set -uo pipefail
cd "$(dirname "$0")"
ADDRESS="${1:-127.0.0.1}"
NS="vsxstart$$"
LOG="$(mktemp)"
DEVICE_PID=""

step() { printf '\n== %s\n' "$*"; }
finish() {
    if [ -n "$DEVICE_PID" ] && kill -0 "$DEVICE_PID" 2>/dev/null; then
        kill "$DEVICE_PID" 2>/dev/null
        wait "$DEVICE_PID" 2>/dev/null
        echo "stand-in stopped"
    fi
    ip netns del "$NS" 2>/dev/null && echo "namespace $NS removed"
    rm -f "$LOG"
}
trap finish EXIT

step "build stubs/VsxDevice and example (Release)"
for project in stubs/VsxDevice/VsxDevice.csproj example/VsxHostExample.csproj; do
    if dotnet build "$project" -c Release -v quiet -nologo > "$LOG" 2>&1; then
        echo "$project: built"
    else
        grep -E "error" "$LOG" | sort -u | head -20
        echo "$project: build FAILED"
        exit 1
    fi
done

step "network namespace $NS (loopback only)"
ip netns add "$NS" && ip netns exec "$NS" ip link set lo up || { echo "cannot make the namespace (root needed)"; exit 1; }
echo "ok"

step "start the stand-in on $ADDRESS (command port 50005, an image pushed every 200 ms)"
ip netns exec "$NS" dotnet stubs/VsxDevice/bin/Release/net10.0/VsxDevice.dll --address "$ADDRESS" --http-port -1 \
    --interval-ms 200 --interval-kinds image > "$LOG" 2>&1 < /dev/null &
DEVICE_PID=$!
for _ in $(seq 100); do
    grep -q "^READY" "$LOG" && break
    kill -0 "$DEVICE_PID" 2>/dev/null || break
    sleep 0.1
done
if ! grep -q "^READY" "$LOG"; then
    cat "$LOG"
    echo "the stand-in did not start"
    exit 1
fi
grep "^READY" "$LOG"

step "host example: the vsx_* exports against $ADDRESS"
ip netns exec "$NS" dotnet example/bin/Release/net10.0/VsxHostExample.dll "$ADDRESS"
RESULT=$?
echo "host example exit code $RESULT"

step "what the stand-in received"
grep -vE "^READY| pushed " "$LOG" | sed 's/^/  /'
exit $RESULT
