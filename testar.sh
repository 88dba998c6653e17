#!/usr/bin/env bash
# Builds everything, starts the ERP stand-in (stubs/EvledorErp) on loopback, runs the tests
# against it through EVLEDOR_URL and stops it again.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RalnoLix.sln -c Release

porta="${PORTA_TESTES:-5081}"
dotnet stubs/EvledorErp/bin/Release/net10.0/EvledorErp.dll --urls "http://localhost:$porta" > /dev/null &
servidor=$!
trap 'kill $servidor 2>/dev/null || true' EXIT
for _ in $(seq 60); do
  (exec 3<>"/dev/tcp/localhost/$porta") 2>/dev/null && break
  sleep 0.5
done

EVLEDOR_URL="http://localhost:$porta" dotnet test tests/RalnoLix.Tests -c Release --no-build
