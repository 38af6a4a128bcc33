/*
 * Installs, updates, restores and removes a Windows service that runs this executable with the
 * /servico argument. It also provides console commands for status and for an end-to-end test of
 * the panel connection. Configuration is JSON, read either from Base64 text appended to the exe
 * between two markers or from a file. Install writes the panel identity to the registry, then
 * compares a SHA-256 of the exe body (excluding any appended configuration) to choose between only
 * restarting the service or stopping it, copying the exe and reconfiguring it. Every stop goes
 * through PararAutorizado, which records an authorized-stop flag and reason and clears the sc
 * failure actions; install and restore reapply them and clear the flag before starting.
 * Uninstalling a registered PC needs a code signed with the panel key stored in the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TieMark
{
    // Instalação/serviço/limpeza. Usa comandos nativos do Windows (sc.exe).
    static class Instalador
    {
        // SDDL do serviço: quem comanda é o SYSTEM (e o desinstalador interativo). Dono não consegue parar.
        private const string Sddl = "D:(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
                                    "(A;;LCRC;;;IU)(A;;LCRC;;;SU)";
        // conf embutida no final do exe, entre a marca de início e a de fim
        private const string MarcaConf = "\r\n#TIEMARK-CONF-V1#";
        /// <summary>
        /// End marker: ConfEmbutida takes the text between MarcaConf and the first occurrence of
        /// this marker after it and decodes it as Base64.
        /// </summary>
        private const string FimConf = "#FIM#";

        /// <summary>
        /// Checks whether the current token has the Administrators role. Instalar and Desinstalar
        /// return 3 without it, and Status shows panel details only when it holds.
        /// </summary>
        private static bool Admin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Scans every installed service and matches the name case-insensitively. Returns null when
        /// the service is not installed, which most callers treat as "nothing to do".
        /// </summary>
        private static ServiceController Servico()
        {
            foreach (var s in ServiceController.GetServices())
                if (s.ServiceName.Equals(Programa.NomeServico, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Hashes only the bytes before the embedded-conf marker, so two copies of the same binary
        /// carrying different appended configurations hash equal. For example, with the marker at
        /// offset 1000, only bytes 0..999 are hashed. The result is uppercase hex with no dashes.
        /// </summary>
        private static string Hash(string arq)
        {
            var bytes = File.ReadAllBytes(arq);
            // A negative value means no marker was found, and the whole file is hashed.
            int fim = InicioConfEmbutida(bytes);
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes, 0, fim < 0 ? bytes.Length : fim)).Replace("-", "");
        }

        /// <summary>
        /// Returns the offset of the marker occurrence closest to the end of the file, or -1 if
        /// there is none.
        /// </summary>
        private static int InicioConfEmbutida(byte[] b)
        {
            byte[] marca = Encoding.ASCII.GetBytes(MarcaConf);
            // Scans backwards from the last offset where the marker still fits, down to at most
            // 65536 bytes before the end. For a 100000-byte file and the 19-byte marker, i runs
            // from 99981 down to 34464; a marker earlier than that is not found. If the file is
            // shorter than the marker, the loop does not run.
            for (int i = b.Length - marca.Length; i >= Math.Max(0, b.Length - 65536); i--)
            {
                int j = 0;
                while (j < marca.Length && b[i + j] == marca[j]) j++;
                if (j == marca.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Reads the running exe and returns the appended JSON as a dictionary. Any exception from
        /// reading, Base64 or JSON parsing yields null, as do a missing marker, a missing end
        /// marker or an empty payload.
        /// </summary>
        public static Dictionary<string, object> ConfEmbutida()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(Programa.Exe);
                int inicio = InicioConfEmbutida(bytes);
                if (inicio < 0) return null;
                // The remainder after the marker is decoded as ASCII; only the Base64 part before
                // FimConf is used.
                string rest = Encoding.ASCII.GetString(bytes, inicio + MarcaConf.Length, bytes.Length - inicio - MarcaConf.Length);
                int fim = rest.IndexOf(FimConf, StringComparison.Ordinal);
                // fim == 0 means the end marker immediately follows the start marker (an empty
                // payload), which is treated like no configuration.
                if (fim <= 0) return null;
                return Json.Ler(Encoding.UTF8.GetString(Convert.FromBase64String(rest.Substring(0, fim))));
            }
            catch { return null; }
        }

        // Retorna null quando pode instalar; senão a mensagem do que impede.
        public static string Compatibilidade()
        {
            try
            {
                // The 64-bit registry view is used so that a 32-bit process also reads the native
                // keys instead of the redirected ones.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var cv = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        object major = cv == null ? null : cv.GetValue("CurrentMajorVersionNumber");
                        // A missing value, or one that is not a DWORD, counts as "too old", the
                        // same as a major version below 10.
                        if (!(major is int) || (int)major < 10)
                        {
                            return "o TieMark precisa do Windows 10 ou 11";
                        }
                    }
                    using (var net = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        object rel = net == null ? null : net.GetValue("Release");
                        // A missing or non-integer Release also fails this check; the threshold is
                        // the one the message ties to .NET Framework 4.7.2.
                        if (!(rel is int) || (int)rel < 461808)
                        {
                            return "o TieMark precisa do .NET Framework 4.7.2 ou mais novo (vem pelo Windows Update)";
                        }
                    }
                }
            }
            catch { /* leitura do registro falhou: prossegue e deixa o sc/serviço apontar o problema real */ }
            // null means "can install". It is also returned when reading the registry threw.
            return null;
        }

        /// <summary>
        /// Creates the service if it is absent, otherwise reconfigures its binPath and auto start.
        /// It then sets the description, failure actions (restart after 5, 5 and 10 seconds, with
        /// the failure counter reset after 86400 seconds), failureflag 1 and the Sddl DACL. Only
        /// the create/config output is logged; the results of the other sc calls are ignored.
        /// </summary>
        public static void ConfigurarServico(string exe)
        {
            // The escaped quotes produce binPath= "\"<exe>\" /servico", so the service command
            // line keeps a path containing spaces intact.
            string binpath = "binPath= \"\\\"" + exe + "\\\" /servico\"";
            string criar = Servico() == null
                ? Seguranca.Rodar("sc.exe", "create " + Programa.NomeServico + " " + binpath + " start= auto DisplayName= \"" + Programa.NomeExibicao + "\"")
                : Seguranca.Rodar("sc.exe", "config " + Programa.NomeServico + " " + binpath + " start= auto");
            Log.Gravar("sc: " + criar);
            Seguranca.Rodar("sc.exe", "description " + Programa.NomeServico + " \"Marca d'agua de identificacao na tela (usuario, PC, data/hora). PrireVel.\"");
            Seguranca.Rodar("sc.exe", "failure " + Programa.NomeServico + " reset= 86400 actions= restart/5000/restart/5000/restart/10000");
            Seguranca.Rodar("sc.exe", "failureflag " + Programa.NomeServico + " 1");
            Seguranca.Rodar("sc.exe", "sdset " + Programa.NomeServico + " " + Sddl);
        }

        /// <summary>
        /// Starts the service only if it is Stopped, then waits up to 30 seconds for Running. A
        /// timeout exception from WaitForStatus is not caught here, so it reaches the caller
        /// (Instalar or Restaurar).
        /// </summary>
        public static void LigarServico()
        {
            using (var s = Servico())
            {
                if (s == null) return;
                s.Refresh();
                if (s.Status == ServiceControllerStatus.Stopped) s.Start();
                s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Stops the service in a way the rest of the program can recognise as intended. It records
        /// ParadaAutorizada with the current time and the reason, and removes the failure actions,
        /// before stopping. The stop is sent as the custom command Programa.ComandoParar, not
        /// ServiceController.Stop. It waits 25 seconds, then falls back to killing processes and
        /// waits 10 more seconds.
        /// </summary>
        private static void PararAutorizado(string motivo)
        {
            using (var s = Servico())
            {
                // An absent service returns from the method here, so FecharProcessos(false)
                // further down is reached only when the service exists.
                if (s == null) return;
                Reg.Gravar("ParadaAutorizada", Programa.Agora.ToString());
                Reg.Gravar("MotivoParada", motivo);
                // Clearing the restart actions keeps the configuration from ConfigurarServico from
                // restarting the service while it is being replaced or removed. ConfigurarServico
                // writes those actions again afterwards.
                Seguranca.Rodar("sc.exe", "failure " + Programa.NomeServico + " reset= 0 actions= \"\"");
                s.Refresh();
                if (s.Status != ServiceControllerStatus.Stopped)
                {
                    // Errors from sending the command are logged and ignored; the wait below still
                    // decides whether the stop worked.
                    try { s.ExecuteCommand(Programa.ComandoParar); } catch (Exception e) { Log.Gravar("comando de parada: " + e.Message); }
                    try { s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25)); }
                    catch
                    {
                        Log.Gravar("serviço não parou sozinho; encerrando o processo");
                        FecharProcessos(true);
                        try { s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); }
                        catch { }
                    }
                }
            }
            // After the stop, any other processes with the same image name are killed as well.
            FecharProcessos(false);
        }

        /// <summary>
        /// Kills every process whose image name matches, except the current one, so an installer
        /// running under the same name does not kill itself. Each kill waits up to 5 seconds for
        /// exit, and failures (already exited, access denied) are ignored.
        /// </summary>
        private static void FecharProcessos(bool todos)
        {
            int self = Process.GetCurrentProcess().Id;
            try { Process.EnterDebugMode(); } catch { }  // abre processo do SYSTEM quando já tem SeDebugPrivilege (admin)
            foreach (var p in Process.GetProcessesByName("TieMark"))
            {
                if (p.Id == self) continue;
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        /// <summary>
        /// Loads and validates the configuration. With no path, the embedded copy wins over
        /// tiemark.conf next to the exe, and null is returned only when neither exists (local
        /// mode). With a path, a missing file throws if obrigatorio is true, otherwise null is
        /// returned. A file that exists but does not parse reaches the InvalidDataException below.
        /// </summary>
        private static Dictionary<string, object> LerConf(string caminho, bool obrigatorio)
        {
            Dictionary<string, object> c;
            if (caminho == null)
            {
                // ordem: embutido no exe > conf ao lado do exe
                string aoLado = Path.Combine(Path.GetDirectoryName(Programa.Exe), "tiemark.conf");
                c = ConfEmbutida();
                if (c == null && File.Exists(aoLado))
                    c = Json.Ler(File.ReadAllText(aoLado, Encoding.UTF8));
                // Example: no embedded conf, and the file next to the exe exists but Json.Ler
                // returns null. In that case c stays null, this line does not return, and the
                // check below throws "tiemark.conf inválido".
                if (c == null && !File.Exists(aoLado)) return null;
            }
            else
            {
                if (!File.Exists(caminho)) { if (obrigatorio) throw new FileNotFoundException("tiemark.conf não encontrado: " + caminho); return null; }
                c = Json.Ler(File.ReadAllText(caminho, Encoding.UTF8));
            }
            if (c == null) throw new InvalidDataException("tiemark.conf inválido");
            // The server URL must pass Servidor.UrlPermitida, and the public key must be an object
            // with both n and e, or the install stops with an exception.
            if (!Servidor.UrlPermitida(Json.Str(c, "servidor"))) throw new InvalidDataException("servidor do tiemark.conf precisa ser https://");
            var cp = Json.Obj(c, "chavePublica");
            if (cp == null || Json.Str(cp, "n") == null || Json.Str(cp, "e") == null)
                throw new InvalidDataException("tiemark.conf sem chave pública");
            return c;
        }

        /// <summary>
        /// Exit codes: 3 without admin rights, 6 when incompatible, 0 when installed or already
        /// running. Exceptions from LerConf, the copy or the service calls propagate to the caller.
        /// </summary>
        public static int Instalar(string arquivoConf)
        {
            if (!Admin()) { Console.WriteLine("Precisa rodar como administrador."); return 3; }
            string incompat = Compatibilidade();
            if (incompat != null)
            {
                Console.WriteLine("Não instalado: " + incompat + ".");
                Log.Gravar("instalar recusado: " + incompat);
                return 6;  // incompatível
            }
            // The configuration is mandatory only when a path was given explicitly. Without a path
            // and without any configuration, conf is null and the install proceeds in local mode.
            var conf = LerConf(arquivoConf, arquivoConf != null);
            string origem = Programa.Exe;                              // cópia fiel: SHA-256 igual ao do download
            string destino = Path.Combine(Programa.PastaInstalacao, "TieMark.exe");
            Seguranca.ProtegerPastas();
            Reg.Proteger();

            // conf nova com servidor diferente = outro painel: zera identidade antes de gravar
            bool trocouPainel = false;
            if (conf != null)
            {
                var cp = Json.Obj(conf, "chavePublica");
                string chaveNova = Json.Gerar(cp);
                // The panel counts as changed when the stored server differs, or when the stored
                // key differs from the key re-serialised with Json.Gerar. The same serialisation
                // is used when storing the key, so the comparison is like for like.
                trocouPainel = Reg.Ler("Servidor") != Json.Str(conf, "servidor") || Reg.Ler("ChavePublica") != chaveNova;
                if (trocouPainel)
                {
                    // Clears the identity and signed-config values tied to the previous panel
                    // before the new server, key and registration key are written.
                    foreach (string x in new[] { "Token", "PcId", "ConfigAssinada", "ConfigAssinatura", "MaiorEmitido" })
                        Reg.Gravar(x, null);
                    Reg.Gravar("Servidor", Json.Str(conf, "servidor"));
                    Reg.Gravar("ChavePublica", chaveNova);
                    Reg.Gravar("ChaveRegistro", Json.Str(conf, "chave"));
                }
                else if (string.IsNullOrEmpty(Reg.Ler("Token")) && Json.Str(conf, "chave") != null) Reg.Gravar("ChaveRegistro", Json.Str(conf, "chave"));
                // The pin is written on every install with a conf, so a certificate rotated on the
                // same panel is pinned too.
                Reg.Gravar("Pin", Json.Str(conf, "pinSha256"));
            }
            Reg.Id();

            // já instalado com a mesma versão: só religa o serviço
            using (var svc = Servico())
            {
                // mesma needs the service to exist, the installed exe to exist and both hashes to
                // match. A copy of the same binary with a different appended configuration
                // therefore counts as the same version.
                bool mesma = svc != null && File.Exists(destino) && Hash(origem) == Hash(destino);
                // Only the same version on the same panel takes the short path: the service is
                // reconfigured and started without being stopped or having its exe copied.
                if (mesma && !trocouPainel)
                {
                    ConfigurarServico(destino);
                    LigarServico();
                    Console.WriteLine("Já instalado e rodando (mesma versão).");
                    return 0;
                }
                // The same version with a changed panel still stops the service, with reason
                // "reconfiguracao", and then follows the full reinstall below.
                if (svc != null) PararAutorizado(mesma ? "reconfiguracao" : "atualizacao");
            }
            Directory.CreateDirectory(Programa.PastaInstalacao);
            // No copy is made when the installer is already the installed exe, since copying a
            // file onto itself is not needed.
            if (!string.Equals(Path.GetFullPath(origem), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                // o serviço liberou o arquivo agora; pode segurar um tico de antivírus
                for (int t = 0; ; t++)
                {
                    // Up to 11 attempts (t = 0..10), one second apart; the last failure is
                    // rethrown.
                    try { File.Copy(origem, destino, true); break; }
                    catch
                    {
                        if (t >= 10) throw;
                        Thread.Sleep(1000);   // aguarda o serviço soltar o exe
                    }
                }
            }
            ConfigurarServico(destino);
            // The authorized-stop flag is cleared after ConfigurarServico has restored the failure
            // actions and before the service starts.
            Reg.Gravar("ParadaAutorizada", null);
            LigarServico();
            Log.Gravar("instalado/atualizado: " + destino + " v" + Programa.Versao);
            Console.WriteLine("Instalado e rodando: " + destino + " (v" + Programa.Versao + ")" +
                              (conf != null ? " | painel: " + Json.Str(conf, "servidor") : " | sem painel (modo local)"));
            return 0;
        }

        /// <summary>
        /// Same uppercase, dash-free hex format as Hash, so the results can be compared directly
        /// with the signed SHA strings.
        /// </summary>
        private static string Sha256Hex(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
        }

        /// <summary>
        /// Returns false when the service is not installed.
        /// </summary>
        public static bool Rodando()
        {
            using (var s = Servico())
            {
                if (s == null) return false;
                s.Refresh();
                return s.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// The backup is checked before anything is stopped, so a missing backup leaves the running
        /// service untouched. The copy uses the same 11-attempt retry as Instalar.
        /// </summary>
        public static void Restaurar(string copia, string destino)
        {
            if (!File.Exists(copia)) throw new FileNotFoundException("sem cópia da versão anterior");
            PararAutorizado("reversao");
            for (int t = 0; ; t++)
            {
                try { File.Copy(copia, destino, true); break; }
                catch
                {
                    if (t >= 10) throw;
                    Thread.Sleep(1000);
                }
            }
            ConfigurarServico(destino);
            Reg.Gravar("ParadaAutorizada", null);
            LigarServico();
            Log.Gravar("versão anterior restaurada");
        }

        /// <summary>
        /// Exit codes: 3 without admin rights, 5 when the code is refused, 0 otherwise. A PC with
        /// neither PcId nor Token (local mode) needs no code. For registered PCs the outcome is
        /// recorded as an event and sent with an 8000 ms limit before anything is removed.
        /// </summary>
        public static int Desinstalar(string codigo)
        {
            if (!Admin()) { Console.WriteLine("Precisa rodar como administrador."); return 3; }
            bool registrado = !string.IsNullOrEmpty(Reg.Ler("PcId")) || !string.IsNullOrEmpty(Reg.Ler("Token"));
            if (registrado)
            {
                string motivo = ValidarCodigo(codigo);
                if (motivo != null)
                {
                    Eventos.Registrar("desinstalacao_negada", -1, Environment.UserName, new Dictionary<string, object> { { "motivo", motivo } });
                    Eventos.EnviarAgora(8000);
                    Console.WriteLine("Desinstalação recusada: " + motivo + ". Gere o código no painel (Computadores > PC > Código de desinstalação).");
                    return 5;   // acesso negado
                }
                Eventos.Registrar("desinstalado", -1, Environment.UserName, new Dictionary<string, object> { { "por", "codigo do painel" } });
                Eventos.EnviarAgora(8000);
            }
            // Order: stop with authorization, undo the fast user switching setting (errors
            // ignored), delete the service, then erase the registry values.
            PararAutorizado("desinstalacao");
            try { Reg.AplicarTrocaRapida(false); } catch { }
            Console.WriteLine(Seguranca.Rodar("sc.exe", "delete " + Programa.NomeServico));
            Reg.ApagarTudo();
            try
            {
                // A running exe cannot delete its own folder. In that case a detached cmd waits
                // with four local pings, roughly three seconds, and then removes the folder. From
                // any other location the folder is deleted directly. A failure is only printed,
                // and 0 is still returned.
                if (Path.GetDirectoryName(Programa.Exe).Equals(Programa.PastaInstalacao, StringComparison.OrdinalIgnoreCase))
                    Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                        "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + Programa.PastaInstalacao + "\"")
                    { CreateNoWindow = true, UseShellExecute = false });
                else if (Directory.Exists(Programa.PastaInstalacao))
                    Directory.Delete(Programa.PastaInstalacao, true);
            }
            catch (Exception e) { Console.WriteLine("Pasta não apagada: " + e.Message); }
            Log.Gravar("desinstalado");
            Console.WriteLine("Desinstalado. O log fica em " + Programa.PastaDados + " para auditoria.");
            return 0;
        }

        // Código: base64url(JSON) + "." + base64url(assinatura do JSON). Vale se for deste PC, "desinstalar"
        // e do painel contra o qual está registrado. Chave do painel no registro.
        private static string ValidarCodigo(string codigo)
        {
            // The length limit and the '.' check run on the raw input, before Trim.
            if (string.IsNullOrEmpty(codigo) || codigo.Length > 4000 || codigo.IndexOf('.') < 0) return "código ausente";
            string[] partes = codigo.Trim().Split('.');
            // Exactly one dot is required; for example, "a.b.c" gives three parts and is rejected
            // as malformed.
            if (partes.Length != 2) return "código malformado";
            byte[] jsonb, sig;
            try { jsonb = B64Url(partes[0]); sig = B64Url(partes[1]); }
            catch { return "código malformado"; }
            // The signature covers the raw JSON bytes and is verified against the key stored at
            // install time, before the JSON is parsed.
            if (!Assinatura.Verificar(jsonb, sig, Reg.Ler("ChavePublica"))) return "assinatura do código inválida";
            var j = Json.Ler(Encoding.UTF8.GetString(jsonb));
            if (Json.Str(j, "acao") != "desinstalar") return "código para outra ação";
            // The pc field must match the registry value Id, compared case-insensitively.
            if (!string.Equals(Json.Str(j, "pc"), Reg.Ler("Id"), StringComparison.OrdinalIgnoreCase)) return "código de outro computador";
            // A missing exp reads as 0 and is therefore treated as expired whenever Programa.Agora
            // is positive.
            if (Json.Num(j, "exp", 0) < Programa.Agora) return "código vencido";
            return null;
        }

        /// <summary>
        /// Converts the base64url alphabet back to standard Base64 and restores the padding. For
        /// example, length 6 gives 6 % 4 == 2, so "==" is appended to reach 8. A length with
        /// remainder 1 is left as it is, so FromBase64String throws, and ValidarCodigo reports that
        /// as malformed.
        /// </summary>
        private static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Returns 0 when the service is running and 1 otherwise, including when it is not
        /// installed. The registry-based details are printed only with admin rights.
        /// </summary>
        public static int Status()
        {
            var svc = Servico();
            Console.WriteLine("TieMark " + Programa.Versao);
            Console.WriteLine("Serviço: " + (svc == null ? "não instalado" : svc.Status.ToString()));
            if (Admin())
            {
                var c = Configuracao.Atual();
                long ult = Reg.LerLong("UltimoSinalOk");
                Console.WriteLine("Painel: " + (Reg.Ler("Servidor") ?? "(modo local)") + " | PC " + (Reg.Ler("PcId") ?? "não registrado"));
                // ult is in seconds since the Unix epoch, for example 86400 is one day after it;
                // the value is converted from UTC to local time for display.
                Console.WriteLine("Último sinal aceito: " + (ult > 0
                    ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ult).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")
                    : "nunca"));
                // The print reinforcement is reported only when OpacidadePrint is higher than the
                // normal opacity, and the "until" time only when Ate is positive.
                Console.WriteLine("Marca: " + (c.MarcaLigada() ? "ligada" :
                    "DESLIGADA" + (c.Ate > 0 ? " até " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(c.Ate).ToLocalTime().ToString("dd/MM HH:mm") : "")) +
                    " | opacidade " + c.Opacidade + "% | fonte " + (c.Fonte == 0 ? "auto" : c.Fonte + "px") +
                    " | densidade " + c.Densidade + "% | no print " +
                    (c.OpacidadePrint > c.Opacidade ? c.OpacidadePrint + "% por " + c.PrintSegundos + " s" : "sem reforço") +
                    (c.PrintRegistrar ? " (registra)" : "") + (c.TextoExtra.Length > 0 ? " | texto \"" + c.TextoExtra + "\"" : ""));
                Console.WriteLine("Sessões: " + c.SessaoModo + (c.SessaoModo == "encerrar" ? " após " + c.SessaoMinutos + " min" : "") +
                                  " | bloquear troca de usuário: " + (c.BloquearTroca ? "sim" : "não") + " | config " + (c.DoServidor ? "assinada v" + c.Versao : "local"));
            }
            return (svc != null && svc.Status == ServiceControllerStatus.Running) ? 0 : 1;
        }

        // Teste de conexão (uso do técnico): usa o .conf embutido/ao lado e valida a conexão de ponta a ponta
        // (inclusive a assinatura RSA verificada no .NET)
        public static int TesteConexao(string arquivoConf)
        {
            // Without a path, a missing configuration gives null and the message below. An
            // explicit path that does not exist throws FileNotFoundException.
            var c = arquivoConf == null ? LerConf(null, false) : LerConf(arquivoConf, true);
            if (c == null) { Console.WriteLine("Sem tiemark.conf (nem ao lado, nem embutido no instalador)."); return 1; }
            if (arquivoConf == null)
                Console.WriteLine("Usando o tiemark.conf " + (ConfEmbutida() != null ? "embutido neste instalador" : "ao lado do exe") + ": " + Json.Str(c, "servidor"));
            string serv = Json.Str(c, "servidor"), pin = Json.Str(c, "pinSha256");
            string chavePub = Json.Gerar(Json.Obj(c, "chavePublica"));
            int falhas = 0;
            Action<bool, string> conferir = delegate(bool ok, string msg)
            {
                Console.WriteLine((ok ? "[OK]    " : "[FALHA] ") + msg);
                if (!ok) falhas++;
            };

            string guid = Guid.NewGuid().ToString();  // PC de teste; nada é gravado no registro local
            int status;
            var pedidoRegistro = new Dictionary<string, object> { { "chave", Json.Str(c, "chave") }, { "guid", guid }, { "nome", "TESTE-" + Environment.MachineName }, { "so", Servidor.NomeSo() }, { "versao", Programa.Versao } };
            var respRegistro = Servidor.Post(serv, pin, "/agente/v1/registro", pedidoRegistro, null, 15000, out status);
            // conferir prints the result and counts failures; the final exit code depends on that
            // count.
            conferir(status == 200 && Json.Str(respRegistro, "token") != null, "registro no painel (HTTP " + status + ")");
            // Nothing further can be tested without a successful registration, so the test stops
            // with 1.
            if (status != 200) return 1;
            string token = Json.Str(respRegistro, "token");
            var sinal = new Dictionary<string, object>
            {
                { "versao", Programa.Versao },
                { "sessoes", new object[] { new Dictionary<string, object> { { "id", 1 }, { "usuario", Environment.UserName }, { "estado", "ativa" }, { "marca", true } } } },
                { "eventos", new object[] { new Dictionary<string, object> { { "tipo", "servico_iniciado" }, { "em", Programa.Agora } } } }
            };
            var respSinal = Servidor.Post(serv, pin, "/agente/v1/sinal", sinal, token, 15000, out status);
            string config = Json.Str(respSinal, "config");
            conferir(status == 200 && config != null, "sinal aceito (HTTP " + status + ")");
            // Without the signed config, none of the checks below can run.
            if (status != 200 || config == null) return 1;
            var cfgBytes = Convert.FromBase64String(config);
            var sig = Convert.FromBase64String(Json.Str(respSinal, "assinatura"));
            conferir(Assinatura.Verificar(cfgBytes, sig, chavePub), "assinatura RSA do servidor confere no .NET (RSACng)");
            string mot;
            // The configuration is interpreted for the test GUID used at registration, so it
            // should be accepted here.
            Cfg cfg = Cfg.Interpretar(cfgBytes, guid, out mot);
            conferir(cfg != null, "configuração interpretada: " + (cfg == null ? mot : "marca " + (cfg.MarcaLigada() ? "ligada" : "desligada") + ", opacidade " + cfg.Opacidade + "%, versão " + cfg.Versao));
            // The same bytes interpreted for a fresh random GUID must be refused; the refusal
            // reason is shown in the message.
            conferir(Cfg.Interpretar(cfgBytes, Guid.NewGuid().ToString(), out mot) == null, "configuração de outro PC é recusada (" + mot + ")");
            // atualização automática: o download oferecido tem que bater com o SHA-256 assinado
            if (cfg != null && cfg.AtualizaVersao != null)
            {
                string tmp = Path.Combine(Path.GetTempPath(), "tiemark-teste-download-" + Guid.NewGuid().ToString("N") + ".exe");
                string sha = Servidor.Baixar(serv, pin, token, tmp, Atualizador.MaxBytes, 60000, out status);   // até 20 MB
                // The download passes only when the HTTP status is 200 and its SHA-256 matches the
                // signed AtualizaSha, ignoring case.
                conferir(status == 200 && string.Equals(sha, cfg.AtualizaSha, StringComparison.OrdinalIgnoreCase),
                    "atualização automática: servidor oferece v" + cfg.AtualizaVersao + " e o download confere com o SHA-256 assinado (HTTP " + status + ")");
                if (status == 200)
                {
                    // adulteração em 1 bit tem que derrubar o SHA: o PC descarta e segue sem atualizar
                    byte[] bad = File.ReadAllBytes(tmp);
                    // Flips the lowest bit of the middle byte; in a 1000-byte file, byte 500 is
                    // flipped.
                    bad[bad.Length / 2] ^= 1;
                    conferir(!string.Equals(Sha256Hex(bad), cfg.AtualizaSha, StringComparison.OrdinalIgnoreCase),
                        "1 bit alterado no exe baixado derruba o SHA-256 (o PC descartaria)");
                }
                try { File.Delete(tmp); } catch { }
                // MaisNova must report 0.0.1 as not newer than the running version and 99.0.0 as
                // newer.
                conferir(!Atualizador.MaisNova("0.0.1", Programa.Versao) && Atualizador.MaisNova("99.0.0", Programa.Versao),
                    "só atualiza para versão MAIOR (sem voltar versão por engano)");
            }
            else
                Console.WriteLine("[INFO]  servidor não oferece atualização automática (sem versao.txt ou desligada)");
            // 1 bit alterado nos bytes assinados tem que derrubar o RSA
            var falsoBits = (byte[])cfgBytes.Clone();
            // Flips the same middle bit in a copy of the signed configuration; the signature
            // checked afterwards is the original one.
            falsoBits[falsoBits.Length / 2] ^= 1;
            conferir(!Assinatura.Verificar(falsoBits, sig, chavePub), "1 bit alterado na configuração derruba a assinatura");
            // assinatura de outra chave (por ex. um painel que não é deste PC) também é recusada
            conferir(!Assinatura.Verificar(cfgBytes, sig, Json.Gerar(new Dictionary<string, object> { { "n", Convert.ToBase64String(new byte[384]) }, { "e", "AQAB" } })),
                "assinatura não confere com outra chave");
            // token errado é recusado (PC de mentira)
            Servidor.Post(serv, pin, "/agente/v1/sinal", sinal, "token-falso-" + new string('x', 40), 15000, out status);
            // A made-up token has to be answered with 401; any other status counts as a failure.
            conferir(status == 401, "token falso recusado (HTTP " + status + ")");
            Console.WriteLine(falhas == 0 ? "TUDO CERTO" : falhas + " FALHA(S)");
            // Exit 0 only when no check failed.
            return falhas == 0 ? 0 : 1;
        }
    }
}
