#!/bin/bash
# Builds src/, stubs/, tests/ and example/, then runs the tests under Mono.
# Installs what it needs on a clean Debian machine that has only the .NET SDK.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null 2>&1 || ! command -v xvfb-run >/dev/null 2>&1 \
        || ! ls /usr/lib/*/libsqlite3.so.0 >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq mono-runtime mono-devel libmono-system-windows-forms4.0-cil \
        libmono-system-data4.0-cil libmono-system-xml-linq4.0-cil libmono-system-net-http4.0-cil \
        libmono-system-runtime4.0-cil libmono-windowsbase4.0-cil libsqlite3-0 xvfb xauth >/dev/null
fi

dotnet build tests/MSSQLTool.Tests.csproj -c Release -nologo -v q -clp:ErrorsOnly
dotnet build example/MSSQLTool.Example.csproj -c Release -nologo -v q -clp:ErrorsOnly

runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)
export MONO_IOMAP=all
log=$(mktemp)
set +e
# A temp folder and a data folder of their own, since some tests write where SSMS keeps its temp
# query files and where MSSQLTool keeps its data.
(cd tests/bin/Release/net48 && TMPDIR=$(mktemp -d) XDG_DATA_HOME=$(mktemp -d) xvfb-run -a mono "$runner" MSSQLTool.Tests.dll -noshadow -parallel none "$@") | tee "$log"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+" "$log" | tail -1)
rm -f "$log"
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
total=${total:-0}; errors=${errors:-0}; failed=${failed:-0}; skipped=${skipped:-0}
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
if [ "$status" -ne 0 ] || [ "$total" -eq 0 ] || [ "$failed" -ne 0 ] || [ "$errors" -ne 0 ]; then
    exit 1
fi
