#!/bin/sh
# Builds both programs and checks their jobs under Mono and Xvfb; exits non-zero on the first failure.
set -e
cd "$(dirname "$0")/.."
./build.sh
export MONO_IOMAP=all MONO_CONFIG="$PWD/out/mono.config" PATH="$PWD/stubs:$PATH"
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
mcs -nologo -out:out/update-test.exe -r:System.Net.Http tests/UpdateTest.cs Launcher/UpdateChannel.cs Setup/VersionInfo.cs
release() { python3 stubs/release_server.py out "$1" 18421 $2 & pid=$!; sleep 1; r=$(GAMMA_RELEASES=http://127.0.0.1:18421 mono out/update-test.exe); kill $pid; wait $pid 2>/dev/null || true; echo "$r"; }
[ "$(release 0.1.2)" = "none" ] || fail "update: same version offered"
[ "$(release 0.2.0)" = "fetched 0.2.0 True" ] || fail "update: newer release"
[ "$(release 0.2.0 --bad-digest)" = "bad digest" ] || fail "update: wrong digest accepted"
[ "$(GAMMA_RELEASES=http://127.0.0.1:18421 mono out/update-test.exe)" = "unavailable" ] || fail "update: channel down"
# Session log: rotation, exit code and crash report, report rules, saved summary, redaction, failed launch.
mcs -nologo -out:out/sessionlog-test.exe tests/SessionLogTest.cs Launcher/SessionLog.cs Setup/VersionInfo.cs
mono out/sessionlog-test.exe "$app/Gamma/Direct/incredible_hulk.exe" || fail "session log"
# Setup installs from the made-up game copy as a folder, a ZIP and a disc image (destination typed with a
# trailing separator), and builds the music.
t="$PWD/out/t"; rm -rf "$t"; mkdir -p "$t"
setup() { mono out/Project-Gamma-Setup.exe "$@"; }
game="TRG/Base/IncredibleHulk/games/incredible_hulk/game"
for src in game game.zip game.iso; do
  setup --install "out/$src" "$t/$src/" || fail "install from $src"
  cmp -s out/game/data/xenon/WAVEBANK.ARC "$t/$src/$game/data/xenon/WAVEBANK.ARC" && [ -f "$t/$src/Project GAMMA.exe" ] && [ -d "$t/$src/Gamma/Saves" ] || fail "installed files from $src"
done
[ "$(wc -c < "$t/game/Gamma/Assets/iron.wav")" = 10240044 ] && [ "$(tr -d '\0' < "$t/game/Gamma/Assets/gamma.wav" | wc -c)" -gt 5000000 ] || fail "music from WAVEBANK.ARC"
# Refused: a changed file, an unsafe ZIP path, a folder that is not empty, a destination over 145 characters.
cp -r out/game "$t/bad" && printf X | dd of="$t/bad/data/xenon/levels/L03.pak" bs=1 seek=9 conv=notrunc 2>/dev/null
! setup --install "$t/bad" "$t/x" && [ ! -e "$t/x" ] || fail "changed file accepted"
python3 -c "import zipfile; zipfile.ZipFile('$t/evil.zip', 'w').writestr('game/../default.xex', 'x')"
! setup --install "$t/evil.zip" "$t/x" && [ ! -e "$t/x" ] || fail "unsafe ZIP path accepted"
! setup --install out/game "$t/game" && [ -z "$(ls "$t"/.Gamma-* 2>/dev/null)" ] || fail "non-empty destination accepted"
! setup --install out/game "$t/$(printf '%0150d' 0)" || fail "long destination accepted"
# A folder holding only a ZIP of the disc image installs through the image; two archives are refused.
mkdir "$t/only" "$t/two"; python3 -c "import zipfile; zipfile.ZipFile('$t/only/iso.zip', 'w', zipfile.ZIP_DEFLATED).write('out/game.iso', 'game.iso')"
setup --install "$t/only" "$t/x" && cmp -s out/game/default.xex "$t/x/$game/default.xex" || fail "install from a ZIP of the image"
ln out/game.iso "$t/two/a.iso"; ln out/game.zip "$t/two/b.zip"; ! setup --install "$t/two" "$t/y" || fail "two archives accepted"
# Disc.manifest rules: 115 rows with default.xex first, and safe paths.
manifest() { mcs -nologo -out:out/disc-test.exe -r:System.IO.Compression -resource:out/Package.zip,Package.zip -resource:"$1",Disc.manifest tests/DiscTest.cs Setup/Disc.cs Setup/Music.cs Setup/VersionInfo.cs; mono out/disc-test.exe out/game "$t/m"; }
head -114 out/Disc.manifest > "$t/short"; sed '1{h;d};2G' out/Disc.manifest > "$t/order"; sed '$s/ data.*/ data\/..\/x/' out/Disc.manifest > "$t/unsafe"
[ "$(manifest "$t/short")" = "InvalidDataException: Disc.manifest" ] && [ "$(manifest "$t/order")" = "InvalidDataException: Disc.manifest" ] || fail "manifest count or order"
[ "$(manifest "$t/unsafe")" = "InvalidDataException: Unsafe path in archive." ] && [ "$(manifest out/Disc.manifest)" = installed ] || fail "manifest paths"
# Update: an older install is refreshed with a backup; a newer one, changed disc files and a failed commit are refused.
a="$t/game.zip"; echo 0.1.0 > "$a/Gamma.version"; echo old > "$a/README.txt"
setup --update "$a" && [ "$(cat "$a/Gamma.version")" = 0.1.2 ] && [ "$(cat "$a"/Gamma/Backups/*/README.txt)" = old ] || fail "update"
echo 0.2.0 > "$a/Gamma.version"; ! setup --update "$a" || fail "newer install updated"
echo 0.1.0 > "$a/Gamma.version"; cp "$t/bad/data/xenon/levels/L03.pak" "$t/game.iso/$game/default.xex"
! setup --update "$t/game.iso" || fail "changed disc files accepted"
rm -r "$a/Gamma/Backups"/* "$a/Gamma/Assets/tick.wav"; mkdir "$a/Gamma/Assets/tick.wav"; echo old > "$a/README.txt"
sums() { (cd "$a" && find . -type f ! -path './Gamma/Backups/*' | sort | xargs -d '\n' md5sum); }
before=$(sums); ! setup --update "$a" && [ "$(sums)" = "$before" ] || fail "update rollback"
# Play from the installed copy (Return key): the stand-in game runs, its log and exit code land in the
# session summary; the save is backed up first; F11 writes the fullscreen setting back to settings.ini.
chmod +x "$t/game/Gamma/Direct/incredible_hulk.exe"; mkdir -p "$t/game/Gamma/Saves/u1"; echo save-data-0123456789 > "$t/game/Gamma/Saves/u1/HULK.SAV"
(cd "$t/game" && GAMMA_STUB_EXIT=3 timeout 40 xvfb-run -a sh -c 'mono "Project GAMMA.exe" & sleep 6; xdotool mousemove 300 300 key F11 key Return; sleep 6; kill $!') || true
s="$t/game/logs/last-session.txt"
grep -q "^0x00000003" "$s" && grep -q "^#adapter .*NVIDIA Stand-in GPU" "$s" && grep -q "stand-in console line" "$s" || fail "play: $(cat "$s")"
cmp -s "$t/game/Gamma/Saves/u1/HULK.SAV" "$t"/game/Gamma/Backups/*.sav || fail "save backup"
grep -q "^Fullscreen=" "$t/game/Gamma/settings.ini" && grep -q "Opened Windows audio" "$t/game/Gamma/QA/sound.log" || fail "settings write or music"
# The update refuses while the installed game runs; the launcher's update hand-off (--upgrade) updates in the window.
echo 0.1.0 > "$t/game/Gamma.version"; GAMMA_STUB_SECONDS=10 "$t/game/Gamma/Direct/incredible_hulk.exe" >/dev/null & sleep 1
! setup --update "$t/game" || fail "update while the game runs"; kill $!
timeout 15 xvfb-run -a mono out/Project-Gamma-Setup.exe --upgrade "$t/game" 999999 || true
[ "$(cat "$t/game/Gamma.version")" = 0.1.2 ] || fail "upgrade from the launcher"
# The mixer refuses a sound that is not 16-bit stereo 32000 Hz.
python3 -c "import wave; w = wave.open('$t/game.iso/Gamma/Assets/tick.wav', 'wb'); w.setnchannels(1); w.setsampwidth(2); w.setframerate(22050); w.writeframes(bytes(400))"
(cd "$t/game.iso" && timeout 6 xvfb-run -a mono "Project GAMMA.exe") || true
grep -q "Error Format: tick" "$t/game.iso/Gamma/QA/sound.log" || fail "mixer took a mono 22050 Hz sound"
echo "all tests passed"
