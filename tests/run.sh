#!/bin/bash
# Builds the program, its stand-ins and the tests, starts the stand-ins the tests use on a fresh
# data folder, runs the tests under Mono and Xvfb, and prints "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
STANDINS="epay edpsjson inss webecr sql viva provider mail edps"
dotnet build stubs/StandIns/StandIns.csproj -v q -nologo
dotnet build tests/IxviRo.Tests/IxviRo.Tests.csproj -v q -nologo
BIN=$ROOT/tests/IxviRo.Tests/bin/Debug/net48
# The native stand-ins (stubs/EcrDll, stubs/MellonLib) go beside the exe as the lib*.so Mono probes.
for LIB in EcrDll MellonLib; do gcc -shared -fPIC -o "$BIN/lib$LIB.so" stubs/$LIB/$LIB.c; done
XUNIT=$(dirname "$(find ~/.nuget/packages/xunit.runner.console/2.9.3 -name xunit.console.exe -path '*net48*' | head -1)")
# The runner is copied beside the tests, so Application.StartupPath (where Settings.json lives)
# is the tests' own folder.
cp "$XUNIT"/* "$BIN"/
# Mono reads the configuration of the entry program only, so the runner gets the program's own.
cp "$BIN/IxviRo.exe.config" "$BIN/xunit.console.exe.config"
DATA=$(mktemp -d)
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll "$DATA/standins" $STANDINS > "$DATA/standins.log" 2>&1 &
STANDINS_PID=$!
trap 'kill $STANDINS_PID 2>/dev/null; wait $STANDINS_PID 2>/dev/null; rm -rf "$DATA"' EXIT
for i in $(seq 1 100); do grep -q '^ready' "$DATA/standins.log" && break; sleep 0.2; done
cat "$DATA/standins.log"
set +e
cd "$BIN"
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x800x24" mono xunit.console.exe IxviRo.Tests.dll -noappdomain -parallel none -xml "$DATA/results.xml" "$@"
RC=$?
python3 - "$DATA/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find('assembly')
    print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
except Exception as e:
    print("0 passed, 1 failed (no results: %s)" % e)
PY
exit $RC
