using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TieMark.Tests {
    // O agente contra o substituto do painel (stubs/painel), em 127.0.0.1.
    public class PainelTestes : IDisposable {
        readonly string pasta = Path.Combine(Path.GetTempPath(), "tiemark-painel");
        readonly Process painel;

        string Conf { get { return Path.Combine(pasta, "tiemark.conf"); } }

        public PainelTestes() {
            Ajuda.RemoverServico();
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            string raiz = Path.GetDirectoryName(Ajuda.Exe);
            while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz);
            painel = Process.Start(new ProcessStartInfo(Path.Combine(raiz, "stubs/painel/bin/Release/net48/Painel.exe"), "\"" + pasta + "\" servir 8791") {
                UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the panel prints its first line, so it is listening before any
            // test connects.
            Assert.Contains("Painel em", painel.StandardOutput.ReadLine());
        }

        public void Dispose() {
            painel.Kill();
            Ajuda.RemoverServico();
        }

        [Fact]
        public void TesteDeConexaoComESemAtualizacao() {
            int codigo;
            string s = Ajuda.Rodar("/testeconexao \"" + Conf + "\"", out codigo);
            Assert.Equal(0, codigo);
            Assert.DoesNotContain("[FALHA]", s);
            Assert.Contains("servidor não oferece atualização", s);
            Assert.EndsWith("TUDO CERTO", s.Trim());

            // Putting an executable and a version file in the panel folder makes the panel offer
            // that version.
            File.Copy(Ajuda.Exe, Path.Combine(pasta, "TieMark.exe"));
            File.WriteAllText(Path.Combine(pasta, "versao.txt"), "0.7.0");
            s = Ajuda.Rodar("/testeconexao \"" + Conf + "\"", out codigo);
            Assert.Equal(0, codigo);
            Assert.Contains("[OK]    atualização automática: servidor oferece v0.7.0", s);

            string errada = Path.Combine(pasta, "errada.conf");
            // Prefixing the chave value with x keeps the file valid JSON, but registration then
            // fails with 401 and exit code 1.
            File.WriteAllText(errada, File.ReadAllText(Conf).Replace("\"chave\":\"", "\"chave\":\"x"));
            s = Ajuda.Rodar("/testeconexao \"" + errada + "\"", out codigo);
            Assert.Equal(1, codigo);
            Assert.Contains("[FALHA] registro no painel (HTTP 401)", s);
        }

        [Fact]
        public void ServicoRegistraAplicaAPoliticaERecusaAAdulterada() {
            File.WriteAllText(Path.Combine(pasta, "politica.json"), "{\"marca\":{\"opacidade\":20},\"agente\":{\"intervalo\":15}}");
            int codigo;
            // politica.json is written before installing, so the first policy fetched already has
            // opacity 20.
            Assert.Contains("painel: http://127.0.0.1:8791", Ajuda.Rodar("/instalar \"" + Conf + "\"", out codigo));
            Assert.True(Ajuda.Esperar(() => Reg.LerLong("UltimoSinalOk") > 0, 30), "sem sinal aceito");
            Assert.NotNull(Reg.Ler("Token"));
            // Once registration succeeds, the registry holds a Token and no ChaveRegistro remains.
            Assert.Null(Reg.Ler("ChaveRegistro"));
            // Certificado do painel trocado: reinstalar com o pin novo grava o pin e mantém a identidade.
            File.WriteAllText(Conf, File.ReadAllText(Conf).Replace("{\"servidor\"", "{\"pinSha256\":\"AB:CD:12\",\"servidor\""));
            Assert.Contains("Já instalado e rodando", Ajuda.Rodar("/instalar \"" + Conf + "\"", out codigo));
            Assert.Equal("AB:CD:12", Reg.Ler("Pin"));
            Assert.NotNull(Reg.Ler("Token"));
            Assert.Equal(20, Configuracao.Atual().Opacidade);
            string eventos = Path.Combine(pasta, "eventos.jsonl");
            Assert.True(Ajuda.Esperar(() => File.Exists(eventos) && File.ReadAllText(eventos).Contains("servico_iniciado"), 10));

            // Mudança publicada: chega pelo aguardar, sem esperar o intervalo.
            System.Threading.Thread.Sleep(1100);
            File.WriteAllText(Path.Combine(pasta, "politica.json"), "{\"marca\":{\"opacidade\":40,\"textoExtra\":\"Setor X\"},\"agente\":{\"intervalo\":600}}");
            Assert.True(Ajuda.Esperar(() => Configuracao.Atual().Opacidade == 40, 30), "política nova não aplicada");
            Assert.Equal("Setor X", Configuracao.Atual().TextoExtra);

            // Um bit trocado na configuração guardada: recusada, a anterior vale, e o painel é avisado.
            var bruto = Convert.FromBase64String(Reg.Ler("ConfigAssinada"));
            string erro;
            // Flips the lowest bit of the middle byte of the stored policy, so the saved signature
            // no longer matches.
            bruto[bruto.Length / 2] ^= 1;
            Assert.Null(Configuracao.Aplicar(Convert.ToBase64String(bruto), Reg.Ler("ConfigAssinatura"), out erro));
            Assert.Equal("assinatura invalida", erro);
            // Writing the altered bytes back lets the running service find them on its own. The
            // rejection event counts whether it is still in the local queue or already in the
            // panel's eventos.jsonl.
            Reg.Gravar("ConfigAssinada", Convert.ToBase64String(bruto));
            Assert.Equal(40, Configuracao.Atual().Opacidade);
            Assert.True(Ajuda.Esperar(() => Ajuda.Fila().Any(e => (string)e["tipo"] == "config_rejeitada") ||
                                             File.ReadAllText(eventos).Contains("config_rejeitada"), 10));
        }
    }
}
