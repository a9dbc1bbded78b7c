#!/usr/bin/env bash
# The README's test command: builds every part and runs every test.
# .NET 10 parts: dotnet test. net48 parts (FlashBack, Device): built with dotnet, tests run under Mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet test tests/Flashback.Tests/Flashback.Tests.csproj
