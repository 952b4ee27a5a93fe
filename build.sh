#!/usr/bin/env bash
# Builds every part (the stand-ins in stubs/ with gcc, the C# parts with dotnet) and runs all tests.
# Ends with one line "N passed, N failed"; exits non-zero when a build or a test fails.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
log=$(mktemp -d)
mkdir -p stubs/M8Prt/bin
gcc -shared -fPIC -O2 -Wall -o stubs/M8Prt/bin/M8Prt.dll stubs/M8Prt/M8Prt.c || exit 1
dotnet build TRS5000EvoM8.slnx -c Release -nologo -v q || exit 1
dotnet test tests/UnitTests/UnitTests.csproj -c Release --no-build 2>&1 | tee "$log/xunit.txt"
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/nunit.consolerunner/*/tools | tail -1)
timeout 600 xvfb-run -a mono "$runner/nunit3-console.exe" tests/MellaNexTests/bin/Release/net48/MellaNexTests.dll \
  --inprocess --result="$log/nunit.xml" 2>&1 | tee "$log/nunit.txt"
passed=$(( $(grep -m1 -oP 'Passed:\s+\K\d+' "$log/xunit.txt" || echo 0) + $(grep -oP 'Test Count: \d+, Passed: \K\d+' "$log/nunit.txt" || echo 0) ))
failed=$(( $(grep -m1 -oP 'Failed:\s+\K\d+' "$log/xunit.txt" || echo 1) + $(grep -oP 'Test Count: \d+, Passed: \d+, Failed: \K\d+' "$log/nunit.txt" || echo 1) ))
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
