#!/usr/bin/env bash
# The README's test command: builds every part and runs every test.
# .NET 10 parts: dotnet test. net48 parts (FlashBack, Device): built with dotnet, tests run under Mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet test tests/Flashback.Tests/Flashback.Tests.csproj

# net48 parts (001_Device, FlashBack): built with dotnet, tests run under Mono with the xunit
# console runner, in a virtual X display for the WinForms forms. FlashBack's Windows paths need
# MONO_IOMAP=all; the tests get a HOME of their own, so their trial is a new user's.
dotnet build tests/Legacy.Tests/Legacy.Tests.csproj
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
test_home="$(mktemp -d)"
HOME="$test_home" MONO_IOMAP=all timeout 600 xvfb-run -a mono \
  "${packages%/}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/Legacy.Tests/bin/Debug/net48/Legacy.Tests.dll -noshadow
rm -rf "$test_home"
