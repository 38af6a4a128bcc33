#!/usr/bin/env bash
# Instala o que falta (pacotes Debian), compila o TieMark, os substitutos de stubs/ e os testes;
# com "testes", roda os testes sob o Mono numa tela Xvfb e termina com "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
pacotes="mono-devel libgdiplus xvfb libx11-dev libxext-dev libxi-dev imagemagick xdotool x11-utils fonts-dejavu-core"
if ! dpkg -s $pacotes >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $pacotes >/dev/null
fi
gcc -shared -fPIC -O2 -o stubs/windows/libwin32.so stubs/windows/win32.c -lX11 -lXext -lXi -ldl -lpthread
dotnet build src/TieMark.csproj -c Release -nologo -v q
dotnet build stubs/painel/Painel.csproj -c Release -nologo -v q
[ "${1:-}" = testes ] || exit 0

dotnet build tests/TieMark.Tests/TieMark.Tests.csproj -c Release -nologo -v q
. stubs/windows/env.sh
if ! xwininfo -root >/dev/null 2>&1; then   # sem tela X utilizável: uma Xvfb só para os testes
    Xvfb :97 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    xvfb=$!
    trap 'kill $xvfb 2>/dev/null' EXIT
    export DISPLAY=:97
    for _ in $(seq 50); do xwininfo -root >/dev/null 2>&1 && break; sleep 0.2; done
fi
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
set +e
mono "$runner" tests/TieMark.Tests/bin/Release/net48/TieMark.Tests.dll -noshadow -parallel none | tee /tmp/tiemark-testes.log
rc=${PIPESTATUS[0]}
set -e
linha=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/tiemark-testes.log | tail -1)
read -r total erros falhas pulados <<<"$(echo "$linha" | tr -dc '0-9 ' | tr -s ' ')"
echo "Testes: $((total - erros - falhas - pulados)) passed, $((erros + falhas)) failed"
exit $rc
