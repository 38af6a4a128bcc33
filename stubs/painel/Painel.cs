// Substituto do painel de gestão do TieMark (um servidor que comanda outras máquinas): só o que o
// agente usa, em http://127.0.0.1:PORTA. A pasta guarda a chave RSA (chave.xml), a política
// (politica.json, relida a cada pedido), os PCs (pcs.txt), os eventos recebidos (eventos.jsonl),
// o tiemark.conf que o agente lê e, para a atualização, versao.txt com o TieMark.exe ao lado.
// Uso: Painel.exe PASTA servir [porta] | PASTA codigo PC-GUID | PASTA instalador TieMark.exe SAIDA
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Painel {
    static class Programa {
        static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        static readonly object trava = new object();
        static string pasta;
        static RSACryptoServiceProvider rsa;

        static string Arq(string nome) { return Path.Combine(pasta, nome); }
        static long Agora { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        static int Main(string[] args) {
            if (args.Length < 2) { Console.WriteLine("uso: Painel.exe PASTA servir [porta] | PASTA codigo PC-GUID | PASTA instalador TieMark.exe SAIDA"); return 1; }
            pasta = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(pasta);
            rsa = new RSACryptoServiceProvider(2048);
            if (File.Exists(Arq("chave.xml"))) rsa.FromXmlString(File.ReadAllText(Arq("chave.xml")));
            else File.WriteAllText(Arq("chave.xml"), rsa.ToXmlString(true));
            switch (args[1]) {
                case "servir": return Servir(args.Length > 2 ? int.Parse(args[2]) : 8765);
                case "codigo": Console.WriteLine(Codigo(args[2])); return 0;
                case "instalador": return Instalador(args[2], args[3]);
                default: Console.WriteLine("modo desconhecido: " + args[1]); return 1;
            }
        }

        static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        static byte[] Assinar(byte[] b) { return rsa.SignData(b, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }

        // Código de desinstalação de um PC, válido por uma hora.
        static string Codigo(string pc) {
            byte[] j = Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, object> { { "acao", "desinstalar" }, { "pc", pc }, { "exp", Agora + 3600 } }));
            return B64Url(j) + "." + B64Url(Assinar(j));
        }

        static Dictionary<string, object> Conf() {
            return (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Arq("tiemark.conf")));
        }

        // O exe com a conf no fim, entre as marcas que o agente procura.
        static int Instalador(string exe, string saida) {
            byte[] conf = Encoding.UTF8.GetBytes(js.Serialize(Conf()));
            byte[] fim = Encoding.ASCII.GetBytes("\r\n#TIEMARK-CONF-V1#" + Convert.ToBase64String(conf) + "#FIM#");
            using (var f = File.Create(saida)) {
                byte[] b = File.ReadAllBytes(exe);
                f.Write(b, 0, b.Length);
                f.Write(fim, 0, fim.Length);
            }
            Console.WriteLine("Instalador com a conf embutida: " + saida);
            return 0;
        }

        static int Servir(int porta) {
            string servidor = "http://127.0.0.1:" + porta;
            var p = rsa.ExportParameters(false);
            string chave = File.Exists(Arq("tiemark.conf")) ? (string)Conf()["chave"] : Guid.NewGuid().ToString("N");
            File.WriteAllText(Arq("tiemark.conf"), js.Serialize(new Dictionary<string, object> {
                { "servidor", servidor },
                { "chavePublica", new Dictionary<string, object> { { "n", Convert.ToBase64String(p.Modulus) }, { "e", Convert.ToBase64String(p.Exponent) } } },
                { "chave", chave } }));
            if (!File.Exists(Arq("politica.json")))
                File.WriteAllText(Arq("politica.json"), "{\"marca\":{\"ativa\":true,\"opacidade\":5,\"fonte\":0,\"densidade\":100,\"textoExtra\":\"\"},\n" +
                    " \"sessao\":{\"modo\":\"registrar\",\"minutos\":30,\"bloquearTroca\":false},\n \"agente\":{\"intervalo\":120},\n" +
                    " \"print\":{\"opacidade\":15,\"segundos\":5,\"registrar\":true}}\n");
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(servidor + "/");
            ouvinte.Start();
            Console.WriteLine("Painel em " + servidor + " | conf: " + Arq("tiemark.conf"));
            while (true) {
                var ctx = ouvinte.GetContext();
                new Thread(() => Atender(ctx, chave)) { IsBackground = true }.Start();
            }
        }

        static void Responder(HttpListenerContext ctx, int status, object corpo) {
            byte[] b = corpo as byte[] ?? Encoding.UTF8.GetBytes(js.Serialize(corpo));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = corpo is byte[] ? "application/octet-stream" : "application/json";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        // PCs: "token guid pcId nome" por linha.
        static string[] Pc(string token) {
            lock (trava) {
                if (token != null && File.Exists(Arq("pcs.txt")))
                    foreach (var l in File.ReadAllLines(Arq("pcs.txt"))) { var c = l.Split(' '); if (c[0] == token) return c; }
                return null;
            }
        }

        static void Atender(HttpListenerContext ctx, string chave) {
            try {
                string caminho = ctx.Request.Url.AbsolutePath, texto;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) texto = r.ReadToEnd();
                var corpo = js.DeserializeObject(texto) as Dictionary<string, object> ?? new Dictionary<string, object>();
                string aut = ctx.Request.Headers["Authorization"] ?? "";
                var pc = Pc(aut.StartsWith("Bearer ") ? aut.Substring(7) : null);
                if (caminho == "/agente/v1/registro") { Registrar(ctx, corpo, chave); return; }
                if (pc == null) { Responder(ctx, 401, new Dictionary<string, object> { { "erro", "token desconhecido" } }); return; }
                switch (caminho) {
                    case "/agente/v1/sinal":
                        Console.WriteLine("sinal de " + pc[3] + " (PC " + pc[2] + "): sessões " + js.Serialize(corpo.ContainsKey("sessoes") ? corpo["sessoes"] : null));
                        Guardar(pc, corpo);
                        byte[] cfg = Politica(pc[1]);
                        Responder(ctx, 200, new Dictionary<string, object> { { "config", Convert.ToBase64String(cfg) }, { "assinatura", Convert.ToBase64String(Assinar(cfg)) } });
                        break;
                    case "/agente/v1/evento":
                        Guardar(pc, corpo);
                        Responder(ctx, 200, new Dictionary<string, object> { { "ok", true } });
                        break;
                    case "/agente/v1/aguardar":
                        // segura até a política mudar de versão, ou um minuto
                        object v; corpo.TryGetValue("versao", out v);
                        long tinha = v == null ? 0 : Convert.ToInt64(v);
                        bool mudou = false;
                        for (int i = 0; i < 120 && !(mudou = VersaoPolitica() != tinha); i++) Thread.Sleep(500);
                        Responder(ctx, 200, new Dictionary<string, object> { { "mudou", mudou } });
                        break;
                    case "/agente/v1/download":
                        if (Oferta() == null) Responder(ctx, 404, new Dictionary<string, object> { { "erro", "sem atualização" } });
                        else Responder(ctx, 200, File.ReadAllBytes(Arq("TieMark.exe")));
                        break;
                    default:
                        Responder(ctx, 404, new Dictionary<string, object> { { "erro", "caminho desconhecido" } });
                        break;
                }
            } catch (Exception e) {
                Console.WriteLine("erro: " + e.Message);
                try { Responder(ctx, 500, new Dictionary<string, object> { { "erro", e.Message } }); } catch { }
            }
        }

        static void Registrar(HttpListenerContext ctx, Dictionary<string, object> corpo, string chave) {
            object c, g, n;
            corpo.TryGetValue("chave", out c); corpo.TryGetValue("guid", out g); corpo.TryGetValue("nome", out n);
            if (!(c is string) || (string)c != chave || !(g is string)) {
                Console.WriteLine("registro recusado: chave errada");
                Responder(ctx, 401, new Dictionary<string, object> { { "erro", "chave de registro inválida" } });
                return;
            }
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            int pcId;
            lock (trava) {
                var linhas = File.Exists(Arq("pcs.txt")) ? new List<string>(File.ReadAllLines(Arq("pcs.txt"))) : new List<string>();
                var antigo = linhas.Find(l => l.Split(' ')[1] == (string)g);
                pcId = antigo != null ? int.Parse(antigo.Split(' ')[2]) : linhas.Count + 1;
                linhas.RemoveAll(l => l.Split(' ')[1] == (string)g);
                linhas.Add(token + " " + g + " " + pcId + " " + ((n as string) ?? "PC").Replace(' ', '_'));
                File.WriteAllLines(Arq("pcs.txt"), linhas);
            }
            Console.WriteLine("registrado: " + n + " (" + g + ") como PC " + pcId);
            Responder(ctx, 200, new Dictionary<string, object> { { "token", token }, { "pcId", pcId } });
        }

        static void Guardar(string[] pc, Dictionary<string, object> corpo) {
            object evs;
            if (!corpo.TryGetValue("eventos", out evs) || !(evs is object[])) return;
            lock (trava)
                foreach (var ev in (object[])evs) {
                    var d = ev as Dictionary<string, object>;
                    if (d == null) continue;
                    d["pc"] = pc[1];
                    string linha = js.Serialize(d);
                    Console.WriteLine("evento de " + pc[3] + ": " + linha);
                    File.AppendAllText(Arq("eventos.jsonl"), linha + "\n");
                }
        }

        static long VersaoPolitica() { return new DateTimeOffset(File.GetLastWriteTimeUtc(Arq("politica.json"))).ToUnixTimeSeconds(); }

        // versao.txt e o TieMark.exe ao lado: {versao, sha256}; sem os dois, nada.
        static Dictionary<string, object> Oferta() {
            if (!File.Exists(Arq("versao.txt")) || !File.Exists(Arq("TieMark.exe"))) return null;
            using (var sha = SHA256.Create())
                return new Dictionary<string, object> {
                    { "versao", File.ReadAllText(Arq("versao.txt")).Trim() },
                    { "sha256", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Arq("TieMark.exe")))).Replace("-", "") } };
        }

        // A política do arquivo, para este PC, com versão, emissão e a oferta de atualização.
        static byte[] Politica(string pc) {
            var p = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Arq("politica.json")));
            p["v"] = 1; p["pc"] = pc; p["versao"] = VersaoPolitica(); p["emitido"] = Agora;
            object ag;
            var agente = p.TryGetValue("agente", out ag) && ag is Dictionary<string, object> ? (Dictionary<string, object>)ag : new Dictionary<string, object>();
            var oferta = Oferta();
            if (oferta != null) agente["atualizacao"] = oferta;
            p["agente"] = agente;
            return Encoding.UTF8.GetBytes(js.Serialize(p));
        }
    }
}
