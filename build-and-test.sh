#!/usr/bin/env bash
# Builds every project (on Linux the app is compile-checked through its XAML stand-in) and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Dalvidex.WinUI/Dalvidex.WinUI.csproj
dotnet test tests/Dalvidex.Tests/Dalvidex.Tests.csproj
