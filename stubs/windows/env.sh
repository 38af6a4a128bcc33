# Ambiente do substituto do Windows: ler com ". stubs/windows/env.sh" antes de rodar o TieMark.
raiz_windows=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export ProgramFiles="${ProgramFiles:-/opt/ProgramFiles}"
