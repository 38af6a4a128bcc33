/*
 * Holds the watermark, session, agent-update and screenshot settings, and builds them either from
 * two local registry values or from a server JSON policy. Every field of the server policy is
 * range-checked, and out-of-range numbers fall back to their defaults rather than being clamped.
 * Assinatura checks RSA-SHA256 signatures over such policies, and Configuracao.Validar runs that
 * check before it hands the bytes to Cfg.Interpretar. Interpretar rejects a wrong format number
 * and policies addressed to another computer.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TieMark {
    internal class Cfg {
        public bool Ativa = true;
        public long Ate;
        public int Opacidade = 5;
        public int Fonte;
        public int OpacidadePrint = 15;
        public int PrintSegundos = 5;
        public bool PrintRegistrar = true;
        public int Densidade = 100;
        public string TextoExtra = "";
        public string SessaoModo = "registrar";
        public int SessaoMinutos = 30;
        public bool BloquearTroca;
        public int Intervalo = 120;
        public long Versao;
        public long Emitido;
        public bool DoServidor;

        // atualizacao: vem dentro da propria politica, assinada com ela
        public string AtualizaVersao;
        public string AtualizaSha;

        // ate em branco = sem prazo
        public bool MarcaLigada() { return Ativa || (Ate > 0 && Programa.Agora >= Ate); }

        /// <summary>
        /// Keeps v only if it lies within min..max and otherwise returns padrao without clamping:
        /// Faixa(70, 5, 60, 5) gives 5, not 60. The cast to int happens only for values already
        /// inside the range.
        /// </summary>
        static int Faixa(long v, int min, int max, int padrao) {
            return v >= min && v <= max ? (int)v : padrao;
        }

        /// <summary>
        /// Reads the two unsigned values from the plain base key through Reg.LerLocal. All other
        /// fields keep their defaults, and DoServidor stays false.
        /// </summary>
        public static Cfg Local() {
            var c = new Cfg();
            c.Opacidade = Faixa(Reg.LerLocal("Opacidade", 5), 5, 60, 5);
            int f = Reg.LerLocal("TamanhoFonte", 0);
            // A font size of 0 is kept as 0, and any other size outside 10..200 also becomes 0.
            c.Fonte = f == 0 ? 0 : Faixa(f, 10, 200, 0);
            return c;
        }

        // Campos enviados pelo servidor. Todo campo que chega da rede e limitado aqui.
        public static Cfg Interpretar(byte[] dados, string pcId, out string erro) {
            erro = null;
            var doc = Json.Ler(Encoding.UTF8.GetString(dados));
            // Any parse failure, a root that is not an object, or a "v" other than 1 ends here.
            if (doc == null || Json.Num(doc, "v", 0) != 1) { erro = "formato"; return null; }
            // A missing "pc" yields null, which never matches a non-null id.
            if (!string.Equals(Json.Str(doc, "pc"), pcId, StringComparison.OrdinalIgnoreCase)) {
                erro = "configuracao de outro computador"; return null;
            }
            var m = Json.Obj(doc, "marca");
            var se = Json.Obj(doc, "sessao");
            var ag = Json.Obj(doc, "agente");
            if (m == null) { erro = "sem marca"; return null; }

            var c = new Cfg();
            c.DoServidor = true;
            c.Versao = Json.Num(doc, "versao", 0);
            c.Emitido = Json.Num(doc, "emitido", 0);
            c.Ativa = Json.Bool(m, "ativa", true);
            c.Ate = Json.Num(m, "ate", 0);
            c.Opacidade = Faixa(Json.Num(m, "opacidade", 5), 5, 60, 5);
            long fonte = Json.Num(m, "fonte", 0);
            c.Fonte = fonte == 0 ? 0 : Faixa(fonte, 10, 200, 0);
            c.Densidade = Faixa(Json.Num(m, "densidade", 100), 50, 200, 100);
            string extra = Json.Str(m, "textoExtra") ?? "";
            // Control characters are dropped before the 40-character cut, so "ab\ncd" becomes
            // "abcd".
            c.TextoExtra = new string(extra.Where(ch => !char.IsControl(ch)).Take(40).ToArray());
            if (se != null) {
                // Only "encerrar" is kept, and any other or missing mode becomes "registrar".
                c.SessaoModo = Json.Str(se, "modo") == "encerrar" ? "encerrar" : "registrar";
                c.SessaoMinutos = Faixa(Json.Num(se, "minutos", 30), 5, 1440, 30);
                c.BloquearTroca = Json.Bool(se, "bloquearTroca", false);
            }
            if (ag != null) {
                c.Intervalo = Faixa(Json.Num(ag, "intervalo", 120), 15, 600, 120);
                var at = Json.Obj(ag, "atualizacao");
                // Json.Str accepts a null object, so a missing "atualizacao" just leaves both
                // strings null.
                string av = Json.Str(at, "versao");
                string ash = Json.Str(at, "sha256");
                Version vtmp;
                // Both update fields are set together or not at all: the version must parse, and
                // the hash must be exactly 64 hex digits.
                if (av != null && ash != null && Version.TryParse(av, out vtmp)
                    && ash.Length == 64 && ash.All(Uri.IsHexDigit)) {
                    c.AtualizaVersao = av;
                    c.AtualizaSha = ash.ToUpperInvariant();
                }
            }
            var p = Json.Obj(doc, "print");
            if (p != null) {
                long op = Json.Num(p, "opacidade", 15);
                // 0 is kept as its own value, while other values outside 5..60 fall back to 15.
                c.OpacidadePrint = op == 0 ? 0 : Faixa(op, 5, 60, 15);
                c.PrintSegundos = Faixa(Json.Num(p, "segundos", 5), 2, 30, 5);
                c.PrintRegistrar = Json.Bool(p, "registrar", true);
            }
            return c;
        }
    }

    // Verificacao RSA-SHA256 (PKCS#1) com a chave publica em JSON (n e e em base64).
    static class Assinatura {
        public static bool Verificar(byte[] dados, byte[] assinatura, string chavePublicaJson) {
            // Returns false instead of throwing on every failure path: unparsable key JSON, a
            // missing n or e, bad base64, an import error or a signature mismatch.
            var j = Json.Ler(chavePublicaJson ?? "");
            if (j == null || Json.Str(j, "n") == null || Json.Str(j, "e") == null) return false;
            try {
                using (var rsa = new RSACng()) {
                    var p = new RSAParameters {
                        Modulus = Convert.FromBase64String(Json.Str(j, "n")),
                        Exponent = Convert.FromBase64String(Json.Str(j, "e"))
                    };
                    if (p.Modulus.Length < 256) return false;   // chave abaixo de 2048 bits = recusa
                    rsa.ImportParameters(p);
                    return rsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            } catch { return false; }
        }
    }
}
