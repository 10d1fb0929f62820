#!/usr/bin/env bash
# Installs what is missing (Mono and Xvfb from Debian, NuGet packages by restore), builds every
# project in PocketCloud.slnx, runs all tests under Mono and ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb >/dev/null || exit 1
fi

dotnet build PocketCloud.slnx -c Release -nologo -v q || { echo "build failed"; exit 1; }

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
results=$(mktemp -d)
export MONO_IOMAP=all
status=0
for dll in tests/*/bin/Release/net48/*.Tests.dll; do
    name=$(basename "$dll" .dll)
    # Mono's net.tcp WCF transport now and then loses a new connection and the run hangs; such a
    # run is ended after 2 minutes and tried again, twice at most. A failing test is not retried.
    for try in 1 2 3; do
        timeout -k 10 120 xvfb-run -a mono "$runner" "$dll" -noshadow -nocolor -parallel none -xml "$results/$name.xml"
        rc=$?
        [ $rc -ne 124 ] && break
        echo "$name: the run hung (Mono WCF) and was ended; try $((try + 1))"
    done
    [ $rc -ne 0 ] && status=1
done

python3 - "$results" <<'PY' || status=1
import glob, os, sys, xml.etree.ElementTree as ET
assemblies = [a for f in glob.glob(os.path.join(sys.argv[1], '*.xml')) for a in ET.parse(f).getroot().iter('assembly')]
passed = sum(int(a.get('passed', 0)) for a in assemblies)
failed = sum(int(a.get('failed', 0)) + int(a.get('errors', 0)) for a in assemblies)
skipped = sum(int(a.get('skipped', 0)) for a in assemblies)
print(f"{passed} passed, {failed} failed" + (f", {skipped} skipped" if skipped else ""))
sys.exit(1 if failed or passed == 0 else 0)
PY
exit $status
