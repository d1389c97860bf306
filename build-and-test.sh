#!/usr/bin/env bash
# Builds the solution (restore and build on the host network), then runs every test inside a fresh
# network namespace that has loopback alone, so that no test ever sends to another address.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VsxProtocolDriver.sln -c Release
NS="vsxtest$$"
ip netns add "$NS"
trap 'ip netns del "$NS" 2>/dev/null || true' EXIT
ip netns exec "$NS" ip link set lo up
ip netns exec "$NS" dotnet test VsxProtocolDriver.sln -c Release --no-build "$@"
