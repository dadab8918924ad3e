#!/usr/bin/env bash
# Builds both programs and every test project, runs the tests under Mono with the xunit console
# runner and ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
export LANG=en_US.ISO-8859-1 MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:${TMPDIR:-/tmp}/opussms-eventlog"
dotnet build OPUSSMS.sln -nologo -v q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
results=$(mktemp -d)
status=0
for dll in tests/*/bin/Debug/*.Tests.dll; do
  name=$(basename "$dll" .dll)
  xvfb-run -a mono "$runner" "$dll" -noshadow -appdomains required -parallel none -xml "$results/$name.xml" || status=1
done
passed=0; failed=0
for xml in "$results"/*.xml; do
  p=$(grep -o 'passed="[0-9]*"' "$xml" | head -1 | tr -dc 0-9); f=$(grep -o 'failed="[0-9]*"' "$xml" | head -1 | tr -dc 0-9)
  e=$(grep -o 'errors="[0-9]*"' "$xml" | head -1 | tr -dc 0-9)
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0} + ${e:-0}))
done
[ -n "$(ls "$results")" ] || { failed=1; status=1; }
rm -rf "$results"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && exit $status || exit 1
