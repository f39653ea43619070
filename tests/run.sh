#!/usr/bin/env bash
# Builds everything, then runs every test inside a fresh network namespace: lo up, plus a veth
# pair with 10.77.0.1/24 and 10.77.0.9/24, both ends inside it. The namespace is removed
# afterwards. Needs root and iproute2.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/RestaurantOrder.Tests -c Release
ns="restaurant-test-$$"
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip -n "$ns" link set lo up
ip -n "$ns" link add veth-a type veth peer name veth-b
ip -n "$ns" addr add 10.77.0.1/24 dev veth-a
ip -n "$ns" addr add 10.77.0.9/24 dev veth-b
ip -n "$ns" link set veth-a up
ip -n "$ns" link set veth-b up
ip netns exec "$ns" dotnet test tests/RestaurantOrder.Tests -c Release --no-build "$@"
