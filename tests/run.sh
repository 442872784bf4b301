#!/usr/bin/env bash
# Builds every project of TubeScan.slnx and runs the xunit tests under Mono,
# inside Xvfb so that the WinForms tests get a display. Ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build TubeScan.slnx -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono --debug "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none 2>&1 | tee /tmp/tubescan-tests.log
status=${PIPESTATUS[0]}
read -r total errors failed skipped < <(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/tubescan-tests.log | tail -1 | tr -dc '0-9 ' | tr -s ' ')
if [ -z "${total:-}" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ "$status" -eq 0 ] && [ "$((errors + failed))" -eq 0 ]
