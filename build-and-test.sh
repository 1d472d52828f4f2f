#!/usr/bin/env bash
# Builds every project that compiles on Linux and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/Dalvidex.Tests/Dalvidex.Tests.csproj
