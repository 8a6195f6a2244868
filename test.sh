#!/bin/bash
# Builds the four parts, the stand-ins in stubs/ and the tests, then runs the tests under Mono
# with Xvfb for their windows and prints "N passed, N failed".
set -eo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/nunit.consolerunner/3.22.0/tools/nunit3-console.exe" out/tests/Tests.dll \
    --inprocess --noresult --work=out | tee out/test.log || status=$?
sed -n 's/.*Test Count: [0-9]*, Passed: \([0-9]*\), Failed: \([0-9]*\).*/\1 passed, \2 failed/p' out/test.log
exit ${status:-0}
