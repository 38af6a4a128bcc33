using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TieMark
{
    // Laço do processo de sessão: uma camada por tela, redesenhada quando o minuto ou a
    // configuração muda, conferida e reposta a cada volta, reforçada depois de um print.
    internal class Controlador : ApplicationContext
    {
        private readonly string usuario;
        private readonly bool protegido;
        private readonly DateTime fim;
        private readonly List<Camada> camadas = new List<Camada>();
        private readonly Timer relogio = new Timer { Interval = 250 };
        private Cfg cfg;
        private string desenhado;
        private DateTime reforcoAte = DateTime.MinValue;
        private bool visiveis = true, printAnterior, mostrada;

        public Controlador(string usuario, int segundos, bool protegido)
        {
            this.usuario = usuario;
            this.protegido = protegido;
            fim = segundos > 0 ? DateTime.Now.AddSeconds(segundos) : DateTime.MaxValue;
            foreach (Screen s in Screen.AllScreens)
            {
                var c = new Camada(s.Bounds);
                camadas.Add(c);
                c.Show();
            }
            Desenhar(Configuracao.Atual());
            relogio.Tick += Tique;
            relogio.Start();
        }

        private bool Reforcada { get { return DateTime.Now < reforcoAte; } }

        // O texto leva data e hora; a chave junta o minuto e a configuração inteira.
        private string Chave(Cfg c) { return DateTime.Now.ToString("dd/MM/yyyy HH:mm") + Json.Gerar(c); }

        private void Desenhar(Cfg atual)
        {
            cfg = atual;
            desenhado = Chave(cfg);
            string texto = Overlay.Texto(usuario, cfg.TextoExtra);
            foreach (var c in camadas)
                using (Bitmap normal = Overlay.Desenhar(c.Area.Width, c.Area.Height, texto, cfg.Opacidade, cfg.Fonte, cfg.Densidade))
                using (Bitmap forte = cfg.OpacidadePrint > cfg.Opacidade
                    ? Overlay.Desenhar(c.Area.Width, c.Area.Height, texto, cfg.OpacidadePrint, cfg.Fonte, cfg.Densidade) : null)
                {
                    c.Preparar(normal, forte);
                    if (visiveis) c.Mostrar(Reforcada);
                }
        }

        private void Tique(object s, EventArgs e)
        {
            if (DateTime.Now >= fim) { ExitThread(); return; }
            var atual = Configuracao.Atual();
            if (Chave(atual) != desenhado) Desenhar(atual);

            // Com proteção, a marca aparece só enquanto a configuração a prevê ligada.
            bool ver = !protegido || cfg.MarcaLigada();
            if (ver != visiveis)
            {
                visiveis = ver;
                foreach (var c in camadas)
                    if (ver) { c.Show(); c.Mostrar(Reforcada); }
                    else c.Hide();
            }
            if (!visiveis) return;

            // Print: o bit baixo diz que a tecla foi apertada desde a última consulta.
            short tecla = Nativo.GetAsyncKeyState(Nativo.VK_SNAPSHOT);
            bool print = (tecla & 1) != 0 || ((tecla & 0x8000) != 0 && !printAnterior);
            printAnterior = (tecla & 0x8000) != 0;
            if (print)
            {
                reforcoAte = DateTime.Now.AddSeconds(cfg.PrintSegundos);
                int sessao;
                if (cfg.PrintRegistrar && Nativo.ProcessIdToSessionId(Process.GetCurrentProcess().Id, out sessao))
                    Eventos.Registrar("print", sessao, usuario);
            }
            // O reforço começa no print e acaba sozinho: a troca é vista aqui, na volta seguinte.
            bool reforcada = Reforcada, trocou = reforcada != mostrada;
            mostrada = reforcada;
            foreach (var c in camadas)
            {
                if (c.ConferirIntegridade() || trocou) c.Mostrar(reforcada);
                c.PorCima();
            }
        }

        protected override void ExitThreadCore()
        {
            relogio.Stop();
            foreach (var c in camadas) c.Dispose();
            base.ExitThreadCore();
        }
    }
}
