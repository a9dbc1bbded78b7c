#!/usr/bin/env bash
# Builds and starts FlashBack (the WinForms USB backup tool, net48) under Mono, in a virtual X
# display when there is no DISPLAY. A drive letter is a folder: FLASHBACK_DRIVE_<letter>=<folder>,
# e.g. FLASHBACK_DRIVE_E="$HOME/usb" ./run-flashback.sh (see README).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 004_FlashbackApp/src/FlashBack/FlashBack.csproj -nologo -v quiet
exe=004_FlashbackApp/src/FlashBack/bin/Debug/net48/FlashBack.exe
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$exe" "$@"
else
  exec xvfb-run -a mono "$exe" "$@"
fi
