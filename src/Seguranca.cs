using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TieMark {
    static class Seguranca {
        static SecurityIdentifier Sid(WellKnownSidType t) { return new SecurityIdentifier(t, null); }

        // - dono Administradores em toda a arvore
        // - as duas pastas ficam sem heranca, com acesso so de SYSTEM e Administradores
        // - o conteudo volta a herdar delas
        public static void ProtegerPastas() {
            // This creates both folders first, so that setowner and SetAccessControl find them.
            Directory.CreateDirectory(Programa.PastaDados);
            // S-1-5-32-544 is the builtin Administrators SID. /T applies to the whole tree and /C
            // keeps going past errors.
            Rodar("icacls.exe", "\"" + Programa.PastaDadosPai + "\" /setowner *S-1-5-32-544 /T /C /Q");
            foreach (string d in new[] { Programa.PastaDadosPai, Programa.PastaDados }) {
                var ac = new DirectorySecurity();
                ac.SetAccessRuleProtection(true, false);
                ac.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                ac.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                new DirectoryInfo(d).SetAccessControl(ac);
            }
            // This runs after the parents are locked. Their contents drop explicit ACLs and
            // inherit the SYSTEM/Administrators rules just set.
            Rodar("icacls.exe", "\"" + Programa.PastaDadosPai + "\\*\" /reset /T /C /Q");
        }

        public static string Rodar(string exe, string args) {
            int c; return Rodar(exe, args, out c);
        }
        public static string Rodar(string exe, string args, out int codigo) {
            // The tool is resolved from the system directory, so a same-named executable elsewhere
            // on PATH is not used.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (var p = Process.Start(psi)) {
                // Stderr is read alongside stdout, so a full error pipe cannot block the tool. The
                // result is the two texts concatenated, stdout first.
                var erros = p.StandardError.ReadToEndAsync();
                string s = p.StandardOutput.ReadToEnd() + erros.Result;
                p.WaitForExit(60000);
                // If the process has not exited within 60 s, the code is -1.
                codigo = p.HasExited ? p.ExitCode : -1;
                return s.Trim();
            }
        }
    }
}
