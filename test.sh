#!/bin/bash
# Installs what is missing (Mono, Xvfb), builds the stand-ins, the program and the tests, and runs
# the tests under Mono and Xvfb. Ends with "N passed, N failed".
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb >/dev/null
fi
gcc -shared -fPIC -O2 -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
dotnet build tests -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
xvfb-run -a mono "$runner" tests/bin/Release/net48/Program.Tests.dll -noshadow | tee /tmp/xunit.log
code=${PIPESTATUS[0]}
awk -F'[:,] *' '/Total: /{ total=$2; errors=$4; failed=$6; skipped=$8 }
  END { print total-errors-failed-skipped " passed, " failed+errors " failed" }' /tmp/xunit.log
exit $code
