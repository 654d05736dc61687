#!/bin/bash
# Builds the program and its stand-ins, starts the stand-ins, and runs the program under Mono on
# the current DISPLAY. Settings.json is copied from stubs/Settings.sample.json only when the
# program has none yet. The stand-ins stop when the program ends.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
dotnet build src/IxviRo.csproj -v q -nologo
dotnet build stubs/StandIns/StandIns.csproj -v q -nologo
BIN=$ROOT/src/bin/Debug/net48
# The native stand-ins (stubs/EcrDll, stubs/MellonLib) go beside the exe as the lib*.so Mono probes.
for LIB in EcrDll MellonLib; do gcc -shared -fPIC -o "$BIN/lib$LIB.so" stubs/$LIB/$LIB.c; done
[ -f "$BIN/Settings.json" ] || cp stubs/Settings.sample.json "$BIN/Settings.json"
mkdir -p /tmp/ixviro/FrontRest /tmp/ixviro/FrontRetail /tmp/ixviro/Manager
[ -f /tmp/ixviro/FrontRest/IcgGrecia.json ] || cp stubs/IcgGrecia.sample.json /tmp/ixviro/FrontRest/IcgGrecia.json
[ -f "$BIN/ParochosNotify.json" ] || cp stubs/ParochosNotify.sample.json "$BIN/ParochosNotify.json"
DATA=${IXVIRO_DATA:-/tmp/ixviro/standins}
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll "$DATA" epay edpsjson inss webecr sql viva updates provider mail edps > /tmp/ixviro/standins.log 2>&1 &
STANDINS_PID=$!
trap "kill $STANDINS_PID 2>/dev/null" EXIT
cd "$BIN"
MONO_IOMAP=all mono IxviRo.exe "$@"
