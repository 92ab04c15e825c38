#!/bin/bash
# Starts both sites (./start.sh installs what is missing and builds the sites and the tests), loads the tests' rows
# and runs the tests.
set -e
cd "$(dirname "$0")"
./start.sh
# the rows only the tests use, into the slot's database
mysql -uroot --default-character-set=utf8mb4 garvedor$([ "${SLOT:-0}" = 0 ] || echo "$SLOT") < tests/fixtures.sql
mkdir -p run
RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
mono "$RUNNER" tests/bin/Debug/net48/Tests.dll -parallel none -noshadow | tee run/tests$SLOT.log
rc=${PIPESTATUS[0]}
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' run/tests$SLOT.log | tail -1 |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $rc
