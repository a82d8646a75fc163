#!/usr/bin/env bash
# Builds the stand-ins for the Windows hosts (user32, kernel32, shell32, dwmapi) and for
# native Scintilla/Lexilla, and installs them into each output folder given as an argument:
#   bash stubs/build.sh src/bin/Debug/net48 tests/bin/Debug/net48
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

need=()
command -v gcc >/dev/null || need+=(gcc libc6-dev)
command -v mono >/dev/null || need+=(mono-complete)
if [ ${#need[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" -ne 0 ] && sudo=sudo
  $sudo apt-get update && $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

mkdir -p "$here/bin"
gcc -std=gnu11 -shared -fPIC -O2 -Wall -o "$here/bin/libwinstub.so" "$here/winstub.c" -ldl
dotnet build "$here/Scintilla/Scintilla.csproj" -c Release -o "$here/bin" -nologo -v quiet

for out in "$@"; do
  mkdir -p "$out"
  cp "$here/bin/libwinstub.so" "$here/bin/Scintilla.dll" "$out/"
  # One file under four names: glibc loads it once, so its state is shared.
  for n in user32 kernel32 shell32 dwmapi; do ln -sf libwinstub.so "$out/lib$n.so"; done
  # Mono maps kernel32.dll to __Internal; the exe's config sends it to the stand-in. A config
  # made by the build (binding redirects) is kept and the dllmap added to it.
  cfg="$out/DaltaZo.exe.config" map='<dllmap dll="kernel32.dll" target="libkernel32.so"/>'
  if [ ! -f "$cfg" ]; then echo "<configuration>$map</configuration>" > "$cfg"
  elif ! grep -q 'libkernel32.so' "$cfg"; then sed -i "s|</configuration>|  $map\n</configuration>|" "$cfg"; fi
done
