/*
 * Shared helpers for the tests. They provide an RSA key that signs policies and codes for the
 * agent, a reset of the registry and data folder, and a way to launch TieMark.exe as a child
 * process with its output captured. Limpar stores the public half of the key in the registry, so
 * anything signed with Assinar verifies in the agent. Every test touches the same registry, data
 * folder, service and processes, so the assembly attribute turns off xUnit's parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TieMark.Tests {
    // Chave de painel de teste, registro limpo e o TieMark.exe rodado como o usuário roda.
    static class Ajuda {
        /// <summary>
        /// Created once per test process and never saved, so every run signs with a new 2048-bit
        /// key.
        /// </summary>
        public static readonly RSA Chave = new RSACryptoServiceProvider(2048);

        /// <summary>
        /// Only the public parameters are exported, with modulus and exponent as base64 under n and
        /// e.
        /// </summary>
        public static string ChavePublica() {
            var p = Chave.ExportParameters(false);
            return Json.Gerar(new Dictionary<string, object> { { "n", Convert.ToBase64String(p.Modulus) }, { "e", Convert.ToBase64String(p.Exponent) } });
        }

        public static string Assinar(byte[] dados) {
            return Convert.ToBase64String(Chave.SignData(dados, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Built by string concatenation, so pc and marca go in unescaped and marca must already be
        /// JSON object text. For example, Politica("pc-1", 1000) gives
        /// {"v":1,"pc":"pc-1","versao":7,"emitido":1000,"marca":{"opacidade":30}}.
        /// </summary>
        public static byte[] Politica(string pc, long emitido, string marca = "{\"opacidade\":30}") {
            return Encoding.UTF8.GetBytes("{\"v\":1,\"pc\":\"" + pc + "\",\"versao\":7,\"emitido\":" + emitido + ",\"marca\":" + marca + "}");
        }

        // Registro e pasta de dados como numa máquina sem o TieMark, com a chave de teste.
        public static void Limpar() {
            Reg.ApagarTudo();
            // The folder must exist first: File.Delete accepts a missing file but not a missing
            // directory.
            Directory.CreateDirectory(Programa.PastaDados);
            File.Delete(Path.Combine(Programa.PastaDados, "fila.jsonl"));
            // Written last, because ApagarTudo above would erase it.
            Reg.Gravar("ChavePublica", ChavePublica());
        }

        public static string Exe { get { return Path.Combine(Path.GetDirectoryName(typeof(Ajuda).Assembly.Location), "TieMark.exe"); } }

        public static Process Iniciar(string argumentos) { return Iniciar(Exe, argumentos); }

        static Process Iniciar(string exe, string argumentos) {
            var psi = new ProcessStartInfo(exe, argumentos) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            return Process.Start(psi);
        }

        public static string Rodar(string argumentos, out int codigo) { return Rodar(Exe, argumentos, out codigo); }

        // Roda até o fim (no máximo 2 min) e devolve o que escreveu, saída e erros.
        public static string Rodar(string exe, string argumentos, out int codigo) {
            using (var p = Iniciar(exe, argumentos)) {
                // Standard error drains in the background while standard output is read, so
                // neither pipe fills up and stalls the child. The text returned is all of stdout
                // followed by all of stderr, not interleaved.
                var erros = p.StandardError.ReadToEndAsync();
                string saida = p.StandardOutput.ReadToEnd() + erros.Result;
                // A timeout here fails the test but does not kill the process.
                Assert.True(p.WaitForExit(120000), exe + " " + argumentos + " não terminou");
                codigo = p.ExitCode;
                return saida;
            }
        }

        public static string Comando(string exe, string argumentos) { int codigo; return Rodar(exe, argumentos, out codigo); }

        public static int Executar(string exe, string argumentos) { int codigo; Rodar(exe, argumentos, out codigo); return codigo; }

        /// <summary>
        /// Polls every 250 ms until the deadline, then checks once more, so a condition that turns
        /// true at the very end still counts. With 10 seconds that is about 40 checks plus the
        /// final one.
        /// </summary>
        public static bool Esperar(Func<bool> condicao, int segundos) {
            for (var fim = DateTime.Now.AddSeconds(segundos); DateTime.Now < fim; System.Threading.Thread.Sleep(250)) if (condicao()) return true;
            return condicao();
        }

        public static string Windows { get { return Environment.GetEnvironmentVariable("TIEMARK_WINDOWS"); } }

        // Sem serviço, sem sessões, sem a pasta de instalação: a máquina antes do TieMark.
        public static void RemoverServico() {
            // Sob o Mono, os outros processos se chamam "mono": acha-se o TieMark.exe pela linha de comando.
            Executar("pkill", "-9 -f TieMark\\.exe");
            // The exit code and output are ignored, so this also runs when no service exists.
            Comando("sc.exe", "delete TieMark");
            File.Delete(Path.Combine(Windows, "sessoes"));
            if (Directory.Exists(Programa.PastaInstalacao)) Directory.Delete(Programa.PastaInstalacao, true);
            Limpar();
        }

        public static List<Dictionary<string, object>> Fila() {
            var f = Path.Combine(Programa.PastaDados, "fila.jsonl");
            var l = new List<Dictionary<string, object>>();
            if (File.Exists(f)) foreach (var linha in File.ReadAllLines(f)) if (linha != "") l.Add(Json.Ler(linha));
            return l;
        }
    }
}
