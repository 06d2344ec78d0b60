#!/usr/bin/env bash
# Builds the library, the host's stand-in (stubs/HostStub) and the tests, then runs the tests under Mono
# (under Xvfb when no display is set, since some tests open the library's windows).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/TransEMV.Tests/TransEMV.Tests.csproj -nologo -v q -clp:NoSummary
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
# The printing test prints to a cups-pdf queue named PDF (jobs land in $HOME/PDF): set up here when cups is
# installed and the queue is not there yet.
if command -v cupsd > /dev/null && ! lpstat -p PDF > /dev/null 2>&1; then
  pgrep -x cupsd > /dev/null || cupsd
  sleep 2
  lpadmin -p PDF -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -E 2> /dev/null || true
fi
run=(mono "$runner" tests/TransEMV.Tests/bin/Debug/net48/TransEMV.Tests.dll -noshadow "$@")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1024x768x24" "${run[@]}")
set +e
"${run[@]}" | tee /tmp/transemv-tests.log
rc=${PIPESTATUS[0]}
set -e
# The closing line in the plain form: N passed, N failed.
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/transemv-tests.log | tail -1 || true)
if [[ $summary =~ Total:\ ([0-9]+),\ Errors:\ ([0-9]+),\ Failed:\ ([0-9]+),\ Skipped:\ ([0-9]+) ]]; then
  total=${BASH_REMATCH[1]} errors=${BASH_REMATCH[2]} failed=${BASH_REMATCH[3]} skipped=${BASH_REMATCH[4]}
  echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
fi
exit "$rc"
