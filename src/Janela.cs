using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace TieMark {
    // Janela aberta por clique duplo: um botão por modo, que roda o próprio programa
    // como processo filho e mostra o que ele escreveu e o código de saída.
    static class Janela {
        static readonly string[] Modos = { "/instalar", "/desinstalar", "/status", "/teste", "/amostra", "/testeconexao" };

        // Aberto pelo Explorer, o console é só deste processo; num terminal há outros nele.
        public static bool AbertoComDuploClique() {
            return Nativo.GetConsoleProcessList(new uint[2], 2) == 1;
        }

        public static void Abrir() {
            Application.EnableVisualStyles();
            var janela = new Form { Text = "TieMark " + Programa.Versao + " (PrireVel)", ClientSize = new Size(660, 440), StartPosition = FormStartPosition.CenterScreen };
            var botoes = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            var rotulo = new Label { Text = "Argumento (conf, código, segundos ou pasta):", Dock = DockStyle.Top, Height = 20 };
            var argumento = new TextBox { Dock = DockStyle.Top };
            var saida = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9f) };
            foreach (string modo in Modos) {
                string m = modo;
                var b = new Button { Text = m, AutoSize = true };
                b.Click += delegate { Rodar(m, argumento.Text.Trim(), saida); };
                botoes.Controls.Add(b);
            }
            janela.Controls.AddRange(new Control[] { saida, argumento, rotulo, botoes });
            Application.Run(janela);
        }

        // O filho roda à parte (o /teste tem o próprio laço de mensagens); a saída chega aos poucos.
        internal static Process Rodar(string modo, string argumento, TextBox saida) {
            saida.Text = "> " + modo + " " + argumento + Environment.NewLine;
            var psi = new ProcessStartInfo(Programa.Exe, modo + (argumento == "" ? "" : " \"" + argumento.Replace("\"", "") + "\"")) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            Action<string> escrever = t => saida.BeginInvoke((Action)(() => saida.AppendText(t + Environment.NewLine)));
            DataReceivedEventHandler ler = (s, e) => { if (e.Data != null) escrever(e.Data); };
            p.OutputDataReceived += ler;
            p.ErrorDataReceived += ler;
            p.Exited += delegate { p.WaitForExit(); escrever("(código de saída " + p.ExitCode + ")"); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
    }
}
