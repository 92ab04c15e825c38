#!/bin/bash
# Installs what is missing, builds the sites and the tests, starts both sites and runs the tests.
set -e
cd "$(dirname "$0")"
PKGS="mono-devel mono-fastcgi-server4 nginx-light libmono-microsoft-web-infrastructure1.0-cil mariadb-server openssl curl"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PKGS >/dev/null
fi
dotnet build tests/Tests.csproj -nologo -v q
./start.sh
mkdir -p run
RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
mono "$RUNNER" tests/bin/Debug/net48/Tests.dll -parallel none -noshadow | tee run/tests$SLOT.log
rc=${PIPESTATUS[0]}
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' run/tests$SLOT.log | tail -1 |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $rc
