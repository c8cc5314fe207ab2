#!/bin/bash
# Builds everything (the tests reference the program and the library) and runs the tests under
# Mono. The card reader test needs pcscd with the vsmartcard-vpcd reader running.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/HgvCard.Tests.csproj
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/HgvCard.Tests.dll
