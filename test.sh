#!/usr/bin/env bash
# Builds, then runs the tests inside a private network namespace whose only multicast route is lo:
# no multicast packet leaves this machine.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/CyviTia.Phone.Net.Tests
dotnet build example/Chat
exec unshare -n bash -c 'ip link set lo up && ip route add 224.0.0.0/4 dev lo && dotnet test tests/CyviTia.Phone.Net.Tests --no-build "$@"' bash "$@"
