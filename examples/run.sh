#!/usr/bin/env bash
# Builds the example and the host's stand-in (stubs/HostStub), starts the stand-in on 127.0.0.1:17900 with a
# copy of examples/hostdata, and runs the example on a copy of examples/sample (its START.txt points there):
# a first session with nothing to send (a tran file is sent only once a session has put START's retailer in
# JENR.txt), an approved and a refused authorization, a batch from tran.txt, and a batch of ';'-separated
# records (one of them bad) as a web service sends them.
# run.sh --windows: one batch with START's DynamicPrint, PrintOnScreen and PrintOnPrinter (queue PDF) on, under
# Xvfb when no display is set; screenshots of the progress and report windows are left in the temporary folder.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build examples/Example/Example.csproj -nologo -v q
dotnet build stubs/HostStub/HostStub.csproj -nologo -v q
export MONO_IOMAP=all
tmp=$(mktemp -d)
cp -r examples/sample "$tmp/wd"
cp -r examples/hostdata "$tmp/host"
seq 1 2500 > "$tmp/host/download/pos-firmware.bin"      # a download over several blocks
mono stubs/HostStub/bin/Debug/net48/HostStub.exe 17900 "$tmp/host" < /dev/null > "$tmp/host.out" &
host=$!
trap 'kill $host 2>/dev/null; echo "files in $tmp"' EXIT
until grep -q listening "$tmp/host.out"; do sleep 0.2; done
cd "$tmp"
example="mono $OLDPWD/examples/Example/bin/Debug/net48/Example.exe"
echo "== batch, first session: nothing to send (tran.txt held aside)"
mv wd/tran.txt . && $example batch "$tmp/wd" && mv tran.txt wd/
record() { printf '%-23s0200%-19s%s%012d%-37s37601' "$1" "$2" "$3" "$4" "$2=2812101" | base64 -w0; }
if [ "${1:-}" = --windows ]; then
  sed -i 's|<DynamicPrint>false|<DynamicPrint>true|; s|<PrintOnScreen>false|<PrintOnScreen>true|;
    s|<PrintOnPrinter>false|<PrintOnPrinter>true|; s|<PrinterName />|<PrinterName>PDF</PrinterName>|' wd/START.txt
  [ -n "${DISPLAY:-}" ] || { Xvfb :91 -screen 0 1024x768x24 > /dev/null 2>&1 & export DISPLAY=:91; sleep 1; }
  $example batch "$tmp/wd" > batch.txt & batch=$!
  sleep 2; import -window root "$tmp/progress.png"
  sleep 8; import -window root "$tmp/report.png"
  kill $batch; ls "$tmp"/*.png; ls -t "$HOME"/PDF/*.pdf 2> /dev/null | head -1
  exit
fi
echo "== auth, approved";  $example auth "$tmp/wd" "$(record 0001-20261213-000000009 4580123456789012 00 7700)"
echo "== auth, blacklisted card";  $example auth "$tmp/wd" "$(record 0001-20261213-000000010 4580000000000666 00 100)"
echo "== batch, tran.txt";  $example batch "$tmp/wd"
echo "== batch, records string with one bad record"
$example batch "$tmp/wd" "$(record 0001-20261213-000000011 4580123456789012 00 300);bm90IGEgcmVjb3Jk;$(record 0001-20261213-000000012 5326100000000014 20 50)"
