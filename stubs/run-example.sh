#!/usr/bin/env bash
# Starts the example (example/, the VB6 host's part) against stubs/ControllerStandIn, the controller's
# stand-in, inside a private network namespace: the example's discovery broadcast stays on this machine.
# Run as root: stubs/run-example.sh
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/ControllerStandIn
dotnet build example
exec unshare -n bash -c '
  set -euo pipefail
  ip link set lo up
  ip link add veth0 type veth peer name veth1
  ip addr add 10.200.0.1/24 dev veth0
  ip link set veth0 up
  ip link set veth1 up
  dotnet stubs/ControllerStandIn/bin/Debug/net10.0/ControllerStandIn.dll 10.200.0.1 1001 2002 &
  standin=$!
  trap "kill $standin" EXIT
  until ss -ltn | grep -q ":18906 "; do sleep 0.2; done
  dotnet example/bin/Debug/net10.0/Example.dll
'
