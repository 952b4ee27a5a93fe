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
passed=$(grep -oP 'Passed:\s+\K\d+' "$log/xunit.txt" | head -1)
failed=$(grep -oP 'Failed:\s+\K\d+' "$log/xunit.txt" | head -1)
echo "${passed:-0} passed, ${failed:-1} failed"
[ "${failed:-1}" = 0 ]
