/*
 * Checks the overlay and main window on an X display. The screen is captured with ImageMagick
 * import, keys are sent with xdotool and windows are listed with xwininfo. Brilho reduces each
 * capture to one mean green value, so the mark's presence, its boost after a print and its removal
 * are all judged as changes in that number.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TieMark.Tests {
    // Marca e janela numa tela Xvfb, pelo substituto do Windows.
    public class TelaTestes {
        // Brilho médio (verde, 0-255) de uma amostra da tela.
        static double Brilho() {
            // Each call overwrites the same file in the temp folder.
            string png = Path.Combine(Path.GetTempPath(), "tiemark-tela.png");
            Ajuda.Executar("import", "-window root \"" + png + "\"");
            using (var b = new Bitmap(png)) {
                double soma = 0; int n = 0;
                // Samples every second pixel in both directions, and n counts the samples.
                for (int x = 0; x < b.Width; x += 2) for (int y = 0; y < b.Height; y += 2, n++) soma += b.GetPixel(x, y).G;
                return soma / n;
            }
        }

        [Fact]
        public void TesteMostraAMarcaESai() {
            var antes = DateTime.Now;
            using (var p = Ajuda.Iniciar("/teste 3")) {
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
            }
            // /teste 3 must last at least 3 s and exit with 0 within 30 s.
            Assert.InRange((DateTime.Now - antes).TotalSeconds, 3, 30);
        }

        [Fact]
        public void OverlaySegueAConfiguracaoEReforcaNoPrint() {
            Ajuda.Limpar();
            // Configuração local: opacidade 10%, e 15% por 5 s depois de um print.
            using (var k = Registry.LocalMachine.CreateSubKey(Reg.Base)) k.SetValue("Opacidade", 10, RegistryValueKind.DWord);
            var p = Ajuda.Iniciar("/overlay ana");
            try {
                Assert.True(Ajuda.Esperar(() => Brilho() > 0.3, 20), "a marca não apareceu");
                double normal = Brilho();

                Ajuda.Executar("xdotool", "key Print");
                // The Print key must raise brightness by at least 25% within 3 s and queue a print
                // event for ana. Brightness must then drop back under 110% of normal within 10 s.
                Assert.True(Ajuda.Esperar(() => Brilho() > normal * 1.25, 3), "o print não reforçou a marca");
                Assert.True(Ajuda.Esperar(() => Ajuda.Fila().Any(e => (string)e["tipo"] == "print" && (string)e["usuario"] == "ana"), 10));
                Assert.True(Ajuda.Esperar(() => Brilho() < normal * 1.1, 10), "o reforço não acabou");

                // Política assinada com a marca desligada: as camadas somem.
                string erro;
                var b = Ajuda.Politica(Reg.Id(), Programa.Agora, "{\"ativa\":false}");
                // The signed policy that turns the mark off is applied in-process. The running
                // overlay must drop below a tenth of normal brightness without exiting.
                Assert.NotNull(Configuracao.Aplicar(Convert.ToBase64String(b), Ajuda.Assinar(b), out erro));
                Assert.True(Ajuda.Esperar(() => Brilho() < normal / 10, 10), "a marca não saiu");
                Assert.False(p.HasExited);
            } finally {
                p.Kill();
                // Clearing here keeps the opacity value out of later tests.
                Ajuda.Limpar();
            }
        }

        [Fact]
        public void SemTerminalAbreAJanela() {
            // setsid -w starts mono in a new session with no controlling terminal and waits for
            // it. With no arguments, a window titled with TieMark and the version must appear.
            var psi = new ProcessStartInfo("setsid", "-w mono \"" + Ajuda.Exe + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) {
                try {
                    Assert.True(Ajuda.Esperar(() => {
                        var x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                        return x.StandardOutput.ReadToEnd().Contains("\"TieMark " + Programa.Versao);
                    }, 20));
                } finally { Ajuda.Executar("pkill", "-f TieMark\\.exe"); }
            }
        }

        [Fact]
        public void BotaoDaJanelaRodaOModoEMostraASaida() {
            string pasta = Path.Combine(Path.GetTempPath(), "tiemark-janela");
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            using (var caixa = new TextBox()) {
                // CreateControl gives the box a handle before Janela.Rodar writes to it.
                caixa.CreateControl();
                Janela.Rodar("/amostra", pasta, caixa);
                // Each poll pumps the message loop with DoEvents so output posted to the box shows
                // up. The exit-code line marks the end of the run.
                Assert.True(Ajuda.Esperar(() => { Application.DoEvents(); return caixa.Text.Contains("(código de saída"); }, 60));
                Assert.Contains("Amostras gravadas", caixa.Text);
                Assert.Contains("(código de saída 0)", caixa.Text);
                Assert.True(File.Exists(Path.Combine(pasta, "amostra_clara.png")));
            }
        }
    }
}
