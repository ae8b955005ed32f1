#!/usr/bin/env bash
# Builds the agent and its tests, lays the test output folder out as an install folder and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SelbeRia.Tests/SelbeRia.Tests.csproj -v q -nologo
out=tests/SelbeRia.Tests/bin/Debug/net48
cp /usr/bin/mono-sgen "$out/SelbeRia"
cp -a stubs/tools/. "$out/"
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
cd "$out"
PATH="$PWD:/opt/pwsh:$PATH" ./SelbeRia "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" SelbeRia.Tests.dll -noshadow -parallel none "$@"
