#!/usr/bin/env bash
# Builds the solution and runs every test under Mono; prints "N passed, N failed" at the end.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build QuareFen.slnx -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
results=$(mktemp -d)
# The tests write the user's files (device id, logs, Mono's registry) in a home of their own,
# the machine's registry in a folder of their own, and find the sc.exe stand-in on the PATH.
export HOME="$results/home" MONO_REGISTRY_PATH="$results/registry" MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH"
mkdir -p "$HOME" "$MONO_REGISTRY_PATH"
set +e
mono "$runner" tests/QuareFen.Tests/bin/Debug/net48/QuareFen.Tests.dll -noshadow -xml "$results/results.xml"
code=$?
set -e
python3 - "$results/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $code
