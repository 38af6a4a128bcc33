/*
 * Runs /amostra into an emptied temporary folder and checks the exit code, the message, the
 * answer-key file and how much the mark tints the light image.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace TieMark.Tests {
    public class AmostraTestes {
        [Fact]
        public void AmostraGravaAsDuasImagensComAMarcaEOGabarito() {
            string pasta = Path.Combine(Path.GetTempPath(), "tiemark-amostra");
            // Removed first so files from an earlier run can't satisfy the checks.
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            int codigo;
            string saida = Ajuda.Rodar("/amostra \"" + pasta + "\" 30 0 100 \"Setor X\"", out codigo);
            Assert.Equal(0, codigo);
            Assert.Contains("Amostras gravadas", saida);
            Assert.Equal(20, File.ReadAllLines(Path.Combine(pasta, "amostra_gabarito.txt")).Length);
            // Fundo branco liso à direita das linhas: só a marca o tinge.
            using (var clara = new Bitmap(Path.Combine(pasta, "amostra_clara.png"))) {
                Assert.Equal(1600, clara.Width);
                int tingidos = 0;
                // Every third pixel of x 1000-1599 and y 0-899 gives 200 × 300 = 60,000 samples.
                // Between 500 and 40,000 of them must have red below 250.
                for (int x = 1000; x < 1600; x += 3) for (int y = 0; y < 900; y += 3)
                    if (clara.GetPixel(x, y).R < 250) tingidos++;
                Assert.InRange(tingidos, 500, 40000);
            }
            Assert.True(File.Exists(Path.Combine(pasta, "amostra_escura.png")));
        }
    }
}
