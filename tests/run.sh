#!/bin/sh
# Builds both programs and checks their jobs under Mono and Xvfb; exits non-zero on the first failure.
set -e
cd "$(dirname "$0")/.."
./build.sh
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
fail() { echo "FAIL: $*"; exit 1; }
app="$PWD/out/app"
# Launcher preview renders every tab and reads its settings through the kernel32 stand-in.
rm -rf "$app/Gamma/QA"; printf '[PC]\r\nFullscreen=0\r\nWidth=1600\r\n' > "$app/Gamma/settings.ini"
(cd "$app" && xvfb-run -a mono "Project GAMMA.exe" --preview) || fail "launcher preview: $(cat "$app/Gamma/QA/launcher-error.txt")"
for i in 0 1 2 3 4 5; do [ -s "$app/Gamma/QA/gamma-$i.png" ] || fail "launcher tab $i"; done
grep -q -- "--window_width=1600 " "$app/Gamma/QA/launch.txt" || fail "settings.ini not read"
grep -q -- "--log_file=$app/logs/gamma.log\"" "$app/Gamma/QA/launch.txt" || fail "log path"
rm "$app/Gamma/settings.ini"
# A real launcher start plays its music through the winmm stand-in.
rm -f out/wave.raw; (cd "$app" && GAMMA_WAVE_OUT="$PWD/../wave.raw" timeout 8 xvfb-run -a mono "Project GAMMA.exe") || [ $? = 124 ] || fail "launcher start"
grep -q "Opened Windows audio" "$app/Gamma/QA/sound.log" && [ -s out/wave.raw ] || fail "launcher sound"
# Setup preview draws its first screen with the embedded fonts and logo.
rm -f out/setup.png; xvfb-run -a mono out/Project-Gamma-Setup.exe --preview "$PWD/out/setup.png" || fail "setup preview"
[ -s out/setup.png ] || fail "setup preview image"
# Update channel: no newer release, newer release downloaded, wrong digest refused, channel down.
mcs -nologo -out:out/update-test.exe -r:System.Net.Http tests/UpdateTest.cs 001_part/src/UpdateChannel.cs 002_part/src/VersionInfo.cs
release() { python3 stubs/release_server.py out "$1" 18421 $2 & pid=$!; sleep 1; r=$(GAMMA_RELEASES=http://127.0.0.1:18421 mono out/update-test.exe); kill $pid; wait $pid 2>/dev/null || true; echo "$r"; }
[ "$(release 0.1.2)" = "none" ] || fail "update: same version offered"
[ "$(release 0.2.0)" = "fetched 0.2.0 True" ] || fail "update: newer release"
[ "$(release 0.2.0 --bad-digest)" = "bad digest" ] || fail "update: wrong digest accepted"
[ "$(GAMMA_RELEASES=http://127.0.0.1:18421 mono out/update-test.exe)" = "unavailable" ] || fail "update: channel down"
echo "all tests passed"
