#!/usr/bin/env bash
# Installs, builds and starts all that the tests need, then runs them against the running site
set -euo pipefail
cd "$(dirname "$0")"
./start.sh
dotnet test tests/Tests.csproj
