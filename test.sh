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
tests=$(ls tests/*/bin/Release/net48/*.Tests.dll)
results=$(mktemp -d)
export MONO_IOMAP=all
xvfb-run -a mono "$runner" $tests -noshadow -nocolor -parallel none -xml "$results/results.xml"
status=$?

python3 - "$results/results.xml" <<'PY' || status=1
import sys, xml.etree.ElementTree as ET
root = ET.parse(sys.argv[1]).getroot()
passed = sum(int(a.get('passed', 0)) for a in root.iter('assembly'))
failed = sum(int(a.get('failed', 0)) + int(a.get('errors', 0)) for a in root.iter('assembly'))
skipped = sum(int(a.get('skipped', 0)) for a in root.iter('assembly'))
print(f"{passed} passed, {failed} failed" + (f", {skipped} skipped" if skipped else ""))
sys.exit(1 if failed or passed == 0 else 0)
PY
exit $status
