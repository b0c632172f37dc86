#!/usr/bin/env bash
# Builds the solution (or the named test projects) and runs every xunit test assembly under mono.
# Usage: bash tests/run.sh [Name.Tests ...]
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
# one run at a time: the tests share a database, port 8080 and the registry value InstallDir
exec 9>/tmp/PowerHttpServer.tests.lock; flock 9
names=("$@")
if [ ${#names[@]} -eq 0 ]; then
  flock /tmp/build.lock dotnet build PowerHttpServer.sln -nologo -v q || exit 1
  for d in tests/*.Tests; do names+=("$(basename "$d")"); done
else
  for n in "${names[@]}"; do flock /tmp/build.lock dotnet build "tests/$n/$n.csproj" -nologo -v q || exit 1; done
fi
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
passed=0; failed=0; rc=0
for n in "${names[@]}"; do
  out=$(mktemp)
  (cd "tests/$n/bin/Debug" && timeout 1800 mono "$runner" "$n.dll" -noshadow -verbose) 2>&1 | tee "$out"
  [ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
  line=$(grep -E "^=== TEST EXECUTION SUMMARY|Total: [0-9]+" "$out" | tail -1)
  t=$(echo "$line" | sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p')
  if [ -n "$t" ]; then set -- $t; passed=$((passed + $1 - $2 - $3 - $4)); failed=$((failed + $2 + $3)); else rc=1; fi
  rm -f "$out"
done
echo "$passed passed, $failed failed"
exit $rc
