/*
 * Queues events as JSON lines in a file under the data folder and ships them to the server in
 * batches. Registrar appends one line, and Retirar removes up to a given count from the front and
 * rewrites the rest. Devolver appends events back, and EnviarAgora combines these around a POST.
 * Every file access goes through Abrir, which opens with no sharing, so each read-modify-write is
 * done by one process at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TieMark {
    // Fila local JSONL com bloqueio exclusivo: dois processos jamais pegam a mesma
    // linha, e o arquivo e zerado quando passa de 1 MB.
    static class Eventos {
        static string Arquivo { get { return Path.Combine(Programa.PastaDados, "fila.jsonl"); } }

        static FileStream Abrir() {
            // Makes up to 40 tries 50 ms apart, about two seconds, before giving up with null, and
            // callers then skip their read or write.
            for (int i = 0; i < 40; i++) {
                try { return new FileStream(Arquivo, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { System.Threading.Thread.Sleep(50); }
            }
            return null;
        }

        public static void Registrar(string tipo, int sessao, string usuario = null, Dictionary<string, object> detalhe = null) {
            var ev = new Dictionary<string, object> { { "tipo", tipo }, { "em", Programa.Agora } };
            // A negative session number means no session and leaves the key out.
            if (sessao >= 0) ev["sessao"] = sessao;
            if (!string.IsNullOrEmpty(usuario)) ev["usuario"] = usuario;
            if (detalhe != null) ev["detalhe"] = detalhe;
            Log.Gravar("evento " + tipo + (usuario != null ? " (" + usuario + ")" : "") +
                       (detalhe != null ? " " + Json.Gerar(detalhe) : ""));
            try {
                using (var f = Abrir()) {
                    if (f == null) return;
                    // Past 1 MB, all queued events are dropped before this one is appended.
                    if (f.Length > 1024 * 1024) f.SetLength(0);
                    f.Seek(0, SeekOrigin.End);
                    var b = Encoding.UTF8.GetBytes(Json.Gerar(ev) + "\n");
                    f.Write(b, 0, b.Length);
                }
            } catch (Exception e) { Log.Gravar("fila: " + e.Message); }
        }

        // tira ate max eventos (vao para o servidor); o que sobrar volta na chamada seguinte
        public static List<Dictionary<string, object>> Retirar(int max) {
            var pegos = new List<Dictionary<string, object>>();
            try {
                using (var f = Abrir()) {
                    if (f == null) return pegos;
                    string texto;
                    // leaveOpen is true so the stream stays open for the truncate and rewrite that
                    // follow.
                    using (var sr = new StreamReader(f, Encoding.UTF8, false, 4096, true))
                        texto = sr.ReadToEnd();
                    var linhas = texto.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines among the first max that fail to parse are dropped, not kept. Example:
                    // 250 lines with max 200 return up to 200 events and leave 50 lines in the
                    // file.
                    foreach (var l in linhas.Take(max)) { var d = Json.Ler(l); if (d != null) pegos.Add(d); }
                    f.SetLength(0);
                    if (linhas.Length > max) {
                        var sobra = Encoding.UTF8.GetBytes(string.Join("\n", linhas.Skip(max)) + "\n");
                        f.Write(sobra, 0, sobra.Length);
                    }
                }
            } catch (Exception e) { Log.Gravar("fila: " + e.Message); }
            return pegos;
        }
        public static void Devolver(List<Dictionary<string, object>> evs) {
            foreach (var ev in evs) try {
                // Each event reopens the file. If the file cannot be opened, the remaining events
                // are lost, and a write error skips just that event.
                using (var f = Abrir()) { if (f == null) return; f.Seek(0, SeekOrigin.End);
                    var b = Encoding.UTF8.GetBytes(Json.Gerar(ev) + "\n"); f.Write(b, 0, b.Length); }
            } catch { }
        }

        // Tenta descarregar agora. Retorno: true = enviado ou nada a enviar.
        public static bool EnviarAgora(int timeoutMs) {
            string servidor = Reg.Ler("Servidor"), token = Reg.Ler("Token");
            // Without a server or token, nothing is taken from the queue and the call reports
            // failure.
            if (string.IsNullOrEmpty(servidor) || string.IsNullOrEmpty(token)) return false;
            // At most 200 events go per call, and the rest wait for a later call.
            var evs = Retirar(200);
            if (evs.Count == 0) return true;
            try {
                int st;
                Servidor.Post(servidor, Reg.Ler("Pin"), "/agente/v1/evento",
                    new Dictionary<string, object> { { "eventos", evs } }, token, timeoutMs, out st);
                if (st == 200) return true;
                // Any other answer puts the batch back at the end of the queue.
                Devolver(evs);
                return false;
            } catch (Exception e) { Log.Gravar("envio imediato falhou: " + e.Message); Devolver(evs); return false; }
        }
    }
}
