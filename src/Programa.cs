/*
 * Entry point that picks a mode from the first argument: running as a Windows service, showing the
 * overlay, writing samples, installing, removing, reporting status, updating or testing the
 * connection. It also holds the shared names, folder paths and clock, plus a size-limited text
 * log. An exception in any mode is logged and turned into exit code 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;

namespace TieMark {
    static class Programa {
        public const string Versao = "0.6.0";
        public const string NomeServico = "TieMark";
        public const string NomeExibicao = "TieMark - Marca d'agua (PrireVel)";
        public static readonly string PastaInstalacao =
            Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "PrireVel\\TieMark");
        public static readonly string PastaDadosPai =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireVel");
        /// <summary>
        /// The log and the event queue live under this folder.
        /// </summary>
        public static readonly string PastaDados = Path.Combine(PastaDadosPai, "TieMark");
        public const int ComandoParar = 200;

        /// <summary>
        /// The full path of this program's executable: the file of the assembly that holds this
        /// class, also when a runtime host started it.
        /// </summary>
        public static string Exe {
            get { return typeof(Programa).Assembly.Location; }
        }
        public static long Agora {
            // Whole seconds since the Unix epoch in UTC, with the cast dropping the fraction.
            get { return (long)(DateTime.UtcNow - new DateTime(1970,1,1, 0,0,0, DateTimeKind.Utc)).TotalSeconds; }
        }

        [STAThread]
        static int Main(string[] args) {
            // Modes match case-insensitively because the argument is lowercased.
            string modo = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // Where the runtime rejects SystemDefault, TLS 1.2 is set instead.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            try {
                switch (modo) {
                    case "/servico":
                        ServiceBase.Run(new Servico());
                        return 0;
                    case "/overlay":
                        Overlay.Rodar(args.Length > 1 ? args[1] : Environment.UserName, 0, true);
                        return 0;
                    case "/teste": {
                        // int.TryParse sets seg to 0 on bad input, and Math.Max then raises it to
                        // 3. So "abc" gives 3 seconds, and no argument gives 15.
                        int seg = 15; if (args.Length > 1) int.TryParse(args[1], out seg);
                        Overlay.Rodar(Environment.UserName, Math.Max(3, seg), false);
                        return 0; }
                    case "/amostra":
                        return Overlay.Amostra(args);
                    case "/instalar":
                        return Instalador.Instalar(args.Length > 1 ? args[1] : null);
                    case "/desinstalar":
                        return Instalador.Desinstalar(args.Length > 1 ? args[1] : null);
                    case "/status":
                        return Instalador.Status();
                    case "/atualizar":
                        return Atualizador.Instalar(args.Length > 1 ? args[1] : null);
                    case "/testeconexao":
                        return Instalador.TesteConexao(args.Length > 1 ? args[1] : null);
                    default:
                        // sem argumentos, executado por clique duplo: abre a janela
                        if (modo == "" && Janela.AbertoComDuploClique()) { Janela.Abrir(); return 0; }
                        // Any unknown mode, or no argument without a detected double click, prints
                        // the usage and exits with 1.
                        Console.WriteLine("TieMark " + Versao + " (PrireVel). Uso: /instalar [conf] | /desinstalar <codigo> | /status | /teste [seg] | /amostra <pasta> | /testeconexao <conf>");
                        return 1;
                }
            } catch (Exception e) {
                Log.Gravar("ERRO no modo " + modo + ": " + e);
                Console.WriteLine("ERRO: " + e.Message);
                return 2;
            }
        }
    }

    static class Log {
        static readonly object trava = new object();
        public static void Gravar(string msg) {
            try {
                lock (trava) {
                    // Nothing is logged until the data folder exists, so messages before that are
                    // silently lost.
                    if (!Directory.Exists(Programa.PastaDados)) return;
                    string f = Path.Combine(Programa.PastaDados, "tiemark.log");
                    // Past 2 MB the log is copied to ".old", replacing any earlier copy, and then
                    // deleted, so at most two files exist.
                    if (File.Exists(f) && new FileInfo(f).Length > 2 * 1024 * 1024) {
                        File.Copy(f, f + ".old", true);
                        File.Delete(f);
                    }
                    // Each line carries the local time and the process id, which tells apart lines
                    // from different processes writing the same file.
                    File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" +
                        Process.GetCurrentProcess().Id + "] " + msg + Environment.NewLine);
                }
            } catch { }
        }
    }

}
