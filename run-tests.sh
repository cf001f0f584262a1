#!/usr/bin/env bash
# Builds every project (console tool, plug-in, AutoCAD stand-in, tests) and runs the xunit tests
# under Mono with a virtual X display. Extra arguments go to xunit.console (e.g. -class NAME).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TorvoLia.slnx -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
exec xvfb-run -a mono "$runner" artifacts/bin/Tests/debug/TorvoLia.Tests.dll -parallel none "$@"
