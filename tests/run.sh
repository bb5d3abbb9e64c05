#!/usr/bin/env bash
# The README's build-and-test command: builds the Windows-DLL stand-in and the whole solution, then
# runs the tests inside a private network namespace (loopback only, with a multicast route so the
# mDNS test is answered there), so no listener or multicast reaches past this machine.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
bash stubs/win32/build.sh
dotnet build AirTouch.sln
export LD_LIBRARY_PATH="$root/stubs/win32/lib" AIRTOUCH_LOCK_LOG="$root/tests/AirTouch.Tests/bin/lock.log"
unshare -n bash -c 'ip link set lo up && ip route add 224.0.0.0/4 dev lo && dotnet test tests/AirTouch.Tests --no-build'
