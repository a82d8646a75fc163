#!/usr/bin/env bash
# Builds the stand-in (stubs/), the editor and its tests.
#   bash build.sh            build everything
#   bash build.sh test [xunit options]  build, then run the tests under Xvfb
#   bash build.sh run [files]  build, then start the editor with these files
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"
out=src/bin/Debug/net48
tout=tests/bin/Debug/net48
dotnet build tests/DaltaZo.Tests.csproj -nologo -v q
bash stubs/build.sh "$out" "$tout"
export MONO_IOMAP=all
# The language servers from package.json (npm ci) for the editor and the tests.
export PATH="$here/node_modules/.bin:$PATH"
case "${1:-}" in
  test)
    shift
    data=$(mktemp -d)
    runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    XDG_CONFIG_HOME="$data" HOME="$data" xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" "$tout/DaltaZo.Tests.dll" -noshadow -parallel none "$@" ;;
  run)
    shift
    mono "$out/DaltaZo.exe" "$@" ;;
esac
