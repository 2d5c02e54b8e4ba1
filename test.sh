#!/bin/bash
# Builds everything and runs the tests under mono; runs itself under Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a -s "-screen 0 1024x768x24" "$0" "$@"
fi
dotnet build tests/TorteDex.Tests -c Release -nologo -v q
export MONO_IOMAP=all
set +e
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/TorteDex.Tests/bin/Release/net48/TorteDex.Tests.dll -parallel none -noappdomain "$@" | tee /tmp/tortedex-tests.log
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/tortedex-tests.log | tail -1 |
  { read total errors failed skipped; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"; }
exit $status
