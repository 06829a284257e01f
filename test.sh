#!/usr/bin/env bash
# Builds everything and runs every test: the .NET tests, then the setup program's under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build KeyHole.slnx
dotnet test KeyHole.slnx --no-build
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/PriveZo.Tests/bin/Debug/net48/PriveZo.Tests.dll
