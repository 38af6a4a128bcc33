/*
 * Exercises install, service control, sessions, uninstall and update through the tools the agent
 * calls: sc.exe, the sessao command and the processes file in the TIEMARK_WINDOWS folder. Each
 * test starts and ends with Ajuda.RemoverServico, so none depends on another's service or
 * registry. Results are read back from sc.exe query output, the registry, the local event queue
 * and process lines of the form "pid session".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TieMark.Tests {
    // Instalador, serviço e sessões pelo substituto do Windows (sc.exe, sessao, libwin32).
    public class ServicoTestes : IDisposable {
        public ServicoTestes() { Ajuda.RemoverServico(); }
        public void Dispose() { Ajuda.RemoverServico(); }

        static string Instalar() {
            int codigo;
            string saida = Ajuda.Rodar("/instalar", out codigo);
            Assert.Equal(0, codigo);
            return saida;
        }

        static bool NaFila(string tipo) { return Ajuda.Fila().Any(e => (string)e["tipo"] == tipo); }
        /// <summary>
        /// A missing processes file reads as an empty list.
        /// </summary>
        static string[] Processos() { var f = Path.Combine(Ajuda.Windows, "processos"); return File.Exists(f) ? File.ReadAllLines(f) : new string[0]; }

        [Fact]
        public void InstalarSemConfRodaEmModoLocal() {
            string saida = Instalar();
            Assert.Contains("Instalado e rodando", saida);
            Assert.Contains("sem painel (modo local)", saida);
            Assert.Contains("RUNNING", Ajuda.Comando("sc.exe", "query TieMark"));
            Assert.True(File.Exists(Path.Combine(Programa.PastaInstalacao, "TieMark.exe")));
            Assert.Equal("0.6.0", Reg.Ler("VersaoInstalada"));
            // A second install reports that the service is already running.
            Assert.Contains("Já instalado e rodando", Instalar());

            // Uma ferramenta que escreve muito erro (mais que o buffer do pipe) não trava o instalador.
            var rodar = System.Threading.Tasks.Task.Run(() => Seguranca.Rodar("sh", "-c \"seq 50000 >&2; echo ok\""));
            Assert.True(rodar.Wait(30000), "Seguranca.Rodar travou");
            Assert.StartsWith("ok", rodar.Result);
        }

        [Fact]
        public void StatusMostraServicoEConfiguracao() {
            int codigo;
            Assert.Contains("Serviço: não instalado", Ajuda.Rodar("/status", out codigo));
            Assert.Equal(1, codigo);
            Instalar();
            string s = Ajuda.Rodar("/status", out codigo);
            Assert.Equal(0, codigo);
            Assert.Contains("Serviço: Running", s);
            Assert.Contains("Painel: (modo local)", s);
            Assert.Contains("Marca: ligada | opacidade 5%", s);
        }

        [Fact]
        public void ServicoAcompanhaAsSessoes() {
            Instalar();
            Ajuda.Comando("sessao", "logon 1 ana");
            Assert.True(Ajuda.Esperar(() => Processos().Any(l => l.EndsWith(" 1")), 20), "overlay não aberto na sessão 1");
            Assert.True(Ajuda.Esperar(() => NaFila("sessao_logon"), 10));
            // The last line is taken as the overlay just opened. After it is killed, the test
            // needs a marca_reaberta event and a last line with a different pid.
            int pid = int.Parse(Processos().Last().Split(' ')[0]);
            System.Diagnostics.Process.GetProcessById(pid).Kill();
            Assert.True(Ajuda.Esperar(() => NaFila("marca_reaberta") && Processos().Last() != pid + " 1", 20), "overlay não reaberto");
            Ajuda.Comando("sessao", "logoff 1");
            Assert.True(Ajuda.Esperar(() => NaFila("sessao_logoff"), 10));
            Assert.DoesNotContain(Processos(), l => l.EndsWith(" 1"));
        }

        [Fact]
        public void ParadaSoComAutorizacaoEDesinstalarSoComCodigo() {
            Instalar();
            Reg.Gravar("PcId", "3");
            // A stop request sent through sc.exe control must be refused: the service stays
            // RUNNING and queues parada_negada.
            Ajuda.Comando("sc.exe", "control TieMark 200");
            Assert.True(Ajuda.Esperar(() => NaFila("parada_negada"), 10));
            Assert.Contains("RUNNING", Ajuda.Comando("sc.exe", "query TieMark"));

            int codigo;
            Assert.Contains("código ausente", Ajuda.Rodar("/desinstalar", out codigo));
            Assert.Equal(5, codigo);
            Assert.True(NaFila("desinstalacao_negada"));
            // Builds a code as base64url(JSON) + "." + base64url(signature), removing padding and
            // mapping + to - and / to _. It is signed with the test key that Limpar stored.
            Func<string, long, string> codigoPara = (pc, exp) => {
                var j = Encoding.UTF8.GetBytes("{\"acao\":\"desinstalar\",\"pc\":\"" + pc + "\",\"exp\":" + exp + "}");
                return Convert.ToBase64String(j).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." +
                       Ajuda.Assinar(j).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            };
            // A random pc id and an exp just before Programa.Agora are both refused, and the
            // service keeps running.
            Assert.Contains("código de outro computador", Ajuda.Rodar("/desinstalar " + codigoPara(Guid.NewGuid().ToString(), Programa.Agora + 600), out codigo));
            Assert.Contains("código vencido", Ajuda.Rodar("/desinstalar " + codigoPara(Reg.Id(), Programa.Agora - 1), out codigo));
            Assert.Contains("RUNNING", Ajuda.Comando("sc.exe", "query TieMark"));

            // With the right pc and an exp 600 ahead of Programa.Agora, the service is deleted,
            // the registry Id is gone and servico_parado is queued.
            Assert.Contains("Desinstalado", Ajuda.Rodar("/desinstalar " + codigoPara(Reg.Id(), Programa.Agora + 600), out codigo));
            Assert.Equal(0, codigo);
            Assert.Contains("não existe", Ajuda.Comando("sc.exe", "query TieMark"));
            Assert.Null(Reg.Ler("Id"));
            Assert.True(NaFila("servico_parado"));
        }

        [Fact]
        public void AtualizarInstalaEVoltaAtrasQuandoFalha() {
            Instalar();
            string copia = Path.Combine(Path.GetTempPath(), "tiemark-novo", "TieMark.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(copia));
            File.Copy(Ajuda.Exe, copia, true);
            // The appended text makes the copy differ from the installed file, so the byte
            // comparison below proves the replacement happened.
            File.AppendAllText(copia, "build nova");
            int codigo;
            // 0.5.0, below the installed 0.6.0, is refused with exit code 4, while 0.6.0 itself is
            // accepted.
            Assert.Equal(4, Ajuda.Executar(copia, "/atualizar 0.5.0"));
            Assert.Equal(0, Ajuda.Executar(copia, "/atualizar 0.6.0"));
            string instalado = Path.Combine(Programa.PastaInstalacao, "TieMark.exe");
            Assert.Equal(File.ReadAllBytes(copia), File.ReadAllBytes(instalado));
            Assert.True(File.Exists(Path.Combine(Programa.PastaInstalacao, "TieMark.anterior.exe")));

            // Windows "antigo": o instalador recusa, a cópia anterior volta e o serviço segue rodando.
            File.Copy(Ajuda.Exe, copia, true);
            string chave = "/etc/mono/registry/LocalMachine/software/microsoft/windows nt/currentversion/values.xml";
            string original = File.ReadAllText(chave);
            try {
                File.WriteAllText(chave, original.Replace("\">10<", "\">6<"));
                Assert.Equal(5, Ajuda.Executar(copia, "/atualizar 0.6.0"));
            } finally { File.WriteAllText(chave, original); }
            Assert.Contains("build nova", File.ReadAllText(instalado));
            Assert.Contains("RUNNING", Ajuda.Comando("sc.exe", "query TieMark"));
            Assert.Contains("Serviço: Running", Ajuda.Rodar("/status", out codigo));
        }
    }
}
