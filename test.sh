#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono (needs mono and a display: Xvfb, see README).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Calleria.sln -c Release -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xml="$(mktemp)"
set +e
mono "$runner" tests/Calleria.Tests/bin/Release/net48/Calleria.Tests.dll -noshadow -xml "$xml"
rc=$?
set -e
python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $rc
