#!/bin/bash
# Builds the program and the tests, runs the tests under Xvfb with the xunit console runner, and
# ends with the line "N passed, N failed".
cd "$(dirname "$0")/.." || exit 1
dotnet build src/PsmDevice.csproj -nologo -v q || exit 1
dotnet build tests/Tests.csproj -nologo -v q || exit 1
export MONO_IOMAP=all
out=$(mktemp)
# A test that waits on a stream that never comes is stopped with the whole run.
timeout 1200 xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow -noappdomain 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -1)
rm -f "$out"
read -r total errors failed skipped <<< "$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
[ -n "$summary" ] && [ "$rc" -eq 0 ]
