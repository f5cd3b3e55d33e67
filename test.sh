#!/usr/bin/env bash
# Installs what this machine lacks, builds the library and its tests, and runs every test under
# Mono, with windows on a private Xvfb display. Ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v gcc >/dev/null || need+=(gcc)
[ -e /usr/include/X11/Xlib.h ] || need+=(libx11-dev)
[ -e /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || need+=(fonts-dejavu-core)
if [ ${#need[@]} -gt 0 ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y "${need[@]}"
fi

# The stand-ins for the Windows APIs that Mono lacks (README.md names them).
stubs/build.sh
export LD_LIBRARY_PATH=$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$PWD/stubs/bin:$PATH

# Windows always has the local application data folder, where Logging keeps its trace file; a
# new Linux account may not.
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"

# Mono's own event log, kept in files of this run.
work=$(mktemp -d)
export MONO_EVENTLOG_TYPE=local:$work/eventlog

set +e
xvfb-run -a -s "-screen 0 1024x768x24" dotnet test tests/TaldaZo.Tests 2>&1 | tee "$work/test.log"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "(Passed|Failed)! +- " "$work/test.log" | tail -n 1)
passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<<"$summary")
failed=$(sed -nE 's/.*Failed: *([0-9]+),.*/\1/p' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" = 0 ] || { [ -n "$summary" ] || echo "the build or the test run failed before any test ran"; exit "$status"; }
