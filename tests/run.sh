#!/usr/bin/env bash
# Builds the program and its tests and runs the tests under Mono.
#   bash tests/run.sh              all tests
#   bash tests/run.sh ClassName    the tests of one class
# OUT=<folder> builds into a folder of one's own (default: tests/out).
set -uo pipefail
cd "$(dirname "$0")/.."
OUT=${OUT:-$PWD/tests/out}
if ! log=$(dotnet build tests/BackEnd.Tests.csproj -nologo -p:Saida="$OUT" 2>&1); then
	echo "$log" | grep -E "error" | sort -u
	exit 1
fi
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd "$OUT/bin"
MONO_IOMAP=all mono "$runner" BackEnd.Tests.dll -parallel none ${1:+-class BackEnd.Tests.$1} | tee "$OUT/resultado.txt"
rc=${PIPESTATUS[0]}
# The summary as a plain closing line: N passed, N failed.
grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*" "$OUT/resultado.txt" | tail -1 | awk -F'[:,] *' '{ print $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }'
exit $rc
