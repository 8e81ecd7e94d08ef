#!/usr/bin/env bash
# Builds every part and runs all tests: bash test.sh
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build stubs/SqlServer -nologo -v q
dotnet build stubs/CrmService -nologo -v q
dotnet build 001_HDCustomAction/src/HDCustomAction -nologo -v q
flock /tmp/site-build.lock dotnet build tests/HelpDesk.Tests -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
result=$(mktemp -d)/TestResult.xml
set +e
mono "$packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" tests/HelpDesk.Tests/bin/HelpDesk.Tests.dll \
  --noheader --result="$result" "$@"
rc=$?
set -e
python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
r = ET.parse(sys.argv[1]).getroot()
print(f"{r.get('passed')} passed, {r.get('failed')} failed, {r.get('skipped')} skipped")
PY
exit $rc
