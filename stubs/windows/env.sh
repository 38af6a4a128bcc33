# Ambiente do substituto do Windows (stubs/windows): ler com ". stubs/windows/env.sh" antes de
# rodar o TieMark ou os testes. Põe sc.exe, icacls.exe, cmd.exe e sessao no PATH, aponta o Mono
# para libwin32.so (kernel32, advapi32, wtsapi32, user32, gdi32), define %ProgramFiles% e a pasta
# de estado, e grava no registro do Mono o que um Windows 10 22H2 com .NET Framework 4.8 tem.
raiz_windows=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export TIEMARK_WINDOWS="${TIEMARK_WINDOWS:-/var/tmp/tiemark-windows}"
export ProgramFiles="${ProgramFiles:-$TIEMARK_WINDOWS/Program Files}"
export PATH="$raiz_windows/bin:$PATH"
export MONO_CONFIG="$TIEMARK_WINDOWS/mono.config"
mkdir -p "$TIEMARK_WINDOWS/servicos" "$ProgramFiles"

mapas=""
for dll in kernel32.dll advapi32.dll wtsapi32.dll user32.dll gdi32.dll gdi32; do
    mapas="$mapas<dllmap dll=\"i:$dll\" target=\"$raiz_windows/libwin32.so\" os=\"!windows\"/>"
done
sed -e '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' -e '/dll="gdi32/d' \
    -e "s#</configuration>#$mapas</configuration>#" /etc/mono/config > "$MONO_CONFIG"

registro=/etc/mono/registry/LocalMachine/software/microsoft
mkdir -p "$registro/windows nt/currentversion" "$registro/net framework setup/ndp/v4/full"
cat > "$registro/windows nt/currentversion/values.xml" <<'XML'
<values>
<value name="CurrentMajorVersionNumber" type="int">10</value>
<value name="ProductName" type="string">Windows 10 Pro</value>
<value name="CurrentBuildNumber" type="string">19045</value>
<value name="DisplayVersion" type="string">22H2</value>
</values>
XML
cat > "$registro/net framework setup/ndp/v4/full/values.xml" <<'XML'
<values>
<value name="Release" type="int">528040</value>
</values>
XML
