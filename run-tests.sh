#!/usr/bin/env bash
# Builds every project (console tool, plug-in, AutoCAD stand-in, tests) and runs the xunit tests
# under Mono with a virtual X display. Extra arguments go to xunit.console (e.g. -class NAME).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TorvoLia.slnx -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
# -noreset: Xvfb resets when its last client quits, and an acad.exe that connects during the reset cannot open
# its window. Mono's "w32error-unix.c" lines (a pid looked up after its process ended) are left out of the log.
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono "$runner" artifacts/bin/Tests/debug/TorvoLia.Tests.dll -parallel none "$@" \
  | grep -v --line-buffered 'w32error-unix.c: unknown error (3) "No such process"'

