#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs the tests under Xvfb with the app's
# settings folders in a fresh temporary place.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj
export XDG_DATA_HOME="$(mktemp -d)" XDG_CONFIG_HOME="$(mktemp -d)"
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow "$@"
