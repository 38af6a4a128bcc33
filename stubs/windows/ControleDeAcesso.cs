// Substituto, fora do Windows, das ACLs de pastas e chaves do registro: "só SYSTEM e
// Administradores" vira dono root e modo 0700 na pasta (numa chave, na sua pasta do registro do Mono).
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.Security.AccessControl
{
    public sealed class DirectorySecurity
    {
        public void SetAccessRuleProtection(bool protegida, bool manterHerdadas) { }
        public void AddAccessRule(FileSystemAccessRule regra) { }
    }

    public sealed class RegistrySecurity
    {
        public void SetAccessRuleProtection(bool protegida, bool manterHerdadas) { }
        public void AddAccessRule(RegistryAccessRule regra) { }
    }

    public static class ControleDeAcesso
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string caminho, uint modo);
        [DllImport("libc", SetLastError = true)]
        private static extern int chown(string caminho, int dono, int grupo);

        private static void SoAdministradores(string pasta)
        {
            if (chown(pasta, 0, 0) != 0 || chmod(pasta, Convert.ToUInt32("700", 8)) != 0)
                throw new UnauthorizedAccessException("não consegui proteger " + pasta + " (erro " + Marshal.GetLastWin32Error() + ")");
        }

        /// <summary>
        /// Ignores regras, unlike .NET, which applies the given ACL: here the folder gets owner
        /// root and mode 0700, throwing UnauthorizedAccessException if either call fails.
        /// </summary>
        public static void SetAccessControl(this DirectoryInfo pasta, DirectorySecurity regras) { SoAdministradores(pasta.FullName); }

        public static void SetAccessControl(this RegistryKey chave, RegistrySecurity regras)
        {
            string[] nome = chave.Name.Split('\\');
            string raiz = nome[0] == "HKEY_LOCAL_MACHINE" ? "/etc/mono/registry/LocalMachine" : throw new NotSupportedException(chave.Name);
            for (int i = 1; i < nome.Length; i++) raiz = Path.Combine(raiz, nome[i].ToLowerInvariant());
            SoAdministradores(raiz);
        }
    }
}
