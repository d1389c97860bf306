#!/usr/bin/env bash
# Builds the solution (restore and build on the host network), then runs every test inside a fresh
# network namespace that has loopback alone, so that no test ever sends to another address.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VsxProtocolDriver.sln -c Release
NS="vsxtest$$"
OUT="$(mktemp)"
ip netns add "$NS"
trap 'ip netns del "$NS" 2>/dev/null || true; rm -f "$OUT"' EXIT
ip netns exec "$NS" ip link set lo up
ip netns exec "$NS" dotnet test VsxProtocolDriver.sln -c Release --no-build "$@" | tee "$OUT"
# The runner's summary as one plain closing line.
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$OUT"
