#!/bin/sh
# Builds the launcher, the setup and the stand-ins in stubs/ into out/.
set -e
cd "$(dirname "$0")"
need=""
command -v mcs >/dev/null || need="$need mono-devel"
command -v xvfb-run >/dev/null || need="$need xvfb"
command -v xauth >/dev/null || need="$need xauth"
command -v npm >/dev/null || need="$need npm"
command -v gcc >/dev/null || need="$need gcc"
command -v zip >/dev/null || need="$need zip"
command -v xdotool >/dev/null || need="$need xdotool"
[ -x /usr/bin/python3 ] && /usr/bin/python3 -c "import fontTools" 2>/dev/null || need="$need python3-fonttools"
if [ -n "$need" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $need; fi
rm -rf out && mkdir -p out/app/Gamma/Assets out/app/Gamma/Direct out/fonts
for lib in kernel32 user32 winmm; do gcc -shared -fPIC -O2 -o out/lib$lib.so stubs/$lib.c; done
gcc -O2 -o out/app/Gamma/Direct/incredible_hulk.exe stubs/incredible_hulk.c
# Fonts: Exo 2 and Oswald (SIL Open Font License) from the npm registry; the Exo 2 files keep their
# per-weight family names ("Exo 2 Black", "Exo 2 SemiBold") that the launcher and setup look for.
(cd out/fonts && npm pack --silent @expo-google-fonts/exo-2@0.4.2 @expo-google-fonts/oswald@0.4.2 >/dev/null &&
 tar xzf expo-google-fonts-exo-2-0.4.2.tgz package/600SemiBold/Exo2_600SemiBold.ttf package/900Black_Italic/Exo2_900Black_Italic.ttf &&
 tar xzf expo-google-fonts-oswald-0.4.2.tgz package/700Bold/Oswald_700Bold.ttf)
/usr/bin/python3 - <<'PY'
from fontTools.ttLib import TTFont
for src, dst in [("900Black_Italic/Exo2_900Black_Italic", "GS06Exo2BlackItalic"), ("600SemiBold/Exo2_600SemiBold", "GS06Exo2SemiBold")]:
    t = TTFont("out/fonts/package/" + src + ".ttf"); t["name"].names = [n for n in t["name"].names if n.nameID not in (16, 17)]; t.save("out/app/Gamma/Assets/" + dst + ".ttf")
PY
cp out/fonts/package/700Bold/Oswald_700Bold.ttf out/app/Gamma/Assets/Oswald-700.ttf
mcs -nologo -out:out/assets.exe -r:System.Drawing stubs/Assets.cs
mono out/assets.exe out/app/Gamma/Assets out
# Mono maps kernel32 to itself, so the three Windows libraries are mapped to the stand-ins in a copy
# of Mono's own config that the start commands name in MONO_CONFIG.
maps=$(for lib in kernel32 user32 winmm; do printf '<dllmap dll="%s.dll" target="%s/out/lib%s.so"/>' $lib "$PWD" $lib; done)
sed "s#</configuration>#$maps</configuration>#" /etc/mono/config > out/mono.config
refs="-r:System.Windows.Forms -r:System.Drawing -r:System.Net.Http -r:Microsoft.CSharp -r:System.IO.Compression"
mcs -nologo -target:winexe -out:"out/app/Project GAMMA.exe" -win32icon:out/app/Gamma/Assets/Gamma.ico $refs Launcher/*.cs Setup/VersionInfo.cs
echo 0.1.2 > out/app/Gamma.version
printf 'Project Gamma 0.1.2\r\nStart Project GAMMA.exe from this folder.\r\n' > out/app/README.txt
rm -f out/Package.zip && (cd out/app && zip -qrD ../Package.zip .)
python3 stubs/game.py out
mcs -nologo -target:winexe -out:out/Project-Gamma-Setup.exe -win32icon:out/app/Gamma/Assets/Gamma.ico $refs \
  -resource:out/Package.zip,Package.zip -resource:out/app/Gamma/Assets/GS06Exo2BlackItalic.ttf,Black \
  -resource:out/app/Gamma/Assets/GS06Exo2SemiBold.ttf,SemiBold -resource:out/Mark.png,Mark \
  -resource:out/Disc.manifest,Disc.manifest Setup/*.cs
