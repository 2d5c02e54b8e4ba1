#!/bin/bash
# Builds everything and runs the tests under mono; starts Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
dotnet build tests/TorteDex.Tests -c Release -nologo -v q
if [ -z "$DISPLAY" ]; then
  Xvfb :97 -screen 0 1024x768x24 >/dev/null 2>&1 &
  trap "kill $! 2>/dev/null" EXIT
  export DISPLAY=:97
  sleep 1
fi
export MONO_IOMAP=all
set +e
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/TorteDex.Tests/bin/Release/net48/TorteDex.Tests.dll -parallel none -noappdomain "$@" | tee /tmp/tortedex-tests.log
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/tortedex-tests.log | tail -1 |
  { read total errors failed skipped; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"; }
exit $status
