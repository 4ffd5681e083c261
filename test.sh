#!/usr/bin/env bash
# Builds everything and runs every test under mono; ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")"
dotnet build tests/tests.csproj -c Release -nologo -v q -clp:ErrorsOnly || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The game keeps its files under the home folder: the tests get a temp one.
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" mono "$runner" tests/bin/Release/tests.dll -noshadow -parallel none "$@" | tee "$home/xunit-out.txt"
rc=${PIPESTATUS[0]}
line=$(grep -E 'Total: [0-9]+' "$home/xunit-out.txt" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
[ -n "$line" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
