#!/bin/bash
# Prints the findings of a .sql file as MSSQLTool's diagnostics tagger tags them (see Program.cs);
# with --show, also opens the Code Analysis window (needs a display, e.g. xvfb-run -a).
# Builds first when needed; on a machine without Mono, build.sh installs it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
command -v mono >/dev/null 2>&1 || bash "$here/../build.sh" >&2
log=$(dotnet build "$here/MSSQLTool.Example.csproj" -c Release -nologo -v q -clp:ErrorsOnly 2>&1) || { echo "$log" >&2; exit 1; }
exec mono "$here/bin/Release/net48/MSSQLTool.Example.exe" "$@"
