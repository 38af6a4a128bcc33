/*
 * Unit tests that call the agent's classes in-process. They cover policy parsing and fallback
 * values in Cfg.Interpretar, the Json helpers, the signature and replay checks in
 * Configuracao.Aplicar, the event queue and version comparison. Tests that touch the registry or
 * the queue file call Ajuda.Limpar first, which also stores the test public key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace TieMark.Tests {
    public class RegrasTestes {
        static Cfg Ler(string json, string pc = "pc-1") {
            string erro; return Cfg.Interpretar(Encoding.UTF8.GetBytes(json), pc, out erro);
        }

        [Fact]
        public void InterpretarRecusaFormatoEOutroPc() {
            string erro;
            // Version 2, non-JSON text and another pc are each rejected. The pc match ignores
            // case, as PC-1 against pc-1 shows.
            Assert.Null(Cfg.Interpretar(Encoding.UTF8.GetBytes("{\"v\":2,\"pc\":\"pc-1\",\"marca\":{}}"), "pc-1", out erro));
            Assert.Equal("formato", erro);
            Assert.Null(Cfg.Interpretar(Encoding.UTF8.GetBytes("nada"), "pc-1", out erro));
            Assert.Equal("formato", erro);
            Assert.Null(Cfg.Interpretar(Encoding.UTF8.GetBytes("{\"v\":1,\"pc\":\"pc-2\",\"marca\":{}}"), "pc-1", out erro));
            Assert.Equal("configuracao de outro computador", erro);
            Assert.NotNull(Ler("{\"v\":1,\"pc\":\"PC-1\",\"marca\":{}}"));
        }

        [Fact]
        public void InterpretarForaDaFaixaDaOPadrao() {
            // Each out-of-range field comes back as the value asserted below: opacity 80 gives 5,
            // fonte 5 gives 0, densidade 300 gives 100, minutos 2 gives 30 and segundos 99 gives
            // 5. An unknown modo becomes registrar, and intervalo sent as the string "30" gives
            // 120. The text loses its newline and is cut to 40 characters, so "a\nb" plus 60 x
            // starts with abx.
            var c = Ler("{\"v\":1,\"pc\":\"pc-1\",\"marca\":{\"opacidade\":80,\"fonte\":5,\"densidade\":300,\"textoExtra\":\"a\\nb" + new string('x', 60) + "\"}," +
                        "\"sessao\":{\"modo\":\"outro\",\"minutos\":2},\"agente\":{\"intervalo\":\"30\"},\"print\":{\"opacidade\":0,\"segundos\":99}}");
            Assert.Equal(5, c.Opacidade);
            Assert.Equal(0, c.Fonte);
            Assert.Equal(100, c.Densidade);
            Assert.Equal(40, c.TextoExtra.Length);
            Assert.StartsWith("abx", c.TextoExtra);
            Assert.Equal("registrar", c.SessaoModo);
            Assert.Equal(30, c.SessaoMinutos);
            Assert.Equal(120, c.Intervalo);
            Assert.Equal(0, c.OpacidadePrint);
            Assert.Equal(5, c.PrintSegundos);
            // In-range values are kept, including opacity 60, fonte 200 and modo encerrar.
            var d = Ler("{\"v\":1,\"pc\":\"pc-1\",\"marca\":{\"opacidade\":60,\"fonte\":200},\"sessao\":{\"modo\":\"encerrar\",\"minutos\":5}}");
            Assert.Equal(60, d.Opacidade);
            Assert.Equal(200, d.Fonte);
            Assert.Equal("encerrar", d.SessaoModo);
            Assert.Equal(5, d.SessaoMinutos);
        }

        [Fact]
        public void InterpretarSoAceitaAtualizacaoComVersaoEShaValidos() {
            // A 64-character hex digest is accepted and stored in upper case. A non-numeric
            // version, a non-hex digest or a short digest clears both fields.
            string sha = new string('a', 64);
            var c = Ler("{\"v\":1,\"pc\":\"pc-1\",\"marca\":{},\"agente\":{\"atualizacao\":{\"versao\":\"0.7.0\",\"sha256\":\"" + sha + "\"}}}");
            Assert.Equal("0.7.0", c.AtualizaVersao);
            Assert.Equal(sha.ToUpperInvariant(), c.AtualizaSha);
            foreach (var at in new[] { "{\"versao\":\"x\",\"sha256\":\"" + sha + "\"}", "{\"versao\":\"0.7.0\",\"sha256\":\"" + new string('g', 64) + "\"}",
                                       "{\"versao\":\"0.7.0\",\"sha256\":\"abc\"}" }) {
                var r = Ler("{\"v\":1,\"pc\":\"pc-1\",\"marca\":{},\"agente\":{\"atualizacao\":" + at + "}}");
                Assert.Null(r.AtualizaVersao);
                Assert.Null(r.AtualizaSha);
            }
        }

        [Fact]
        public void JsonNaoConverteTextoNemBooleano() {
            // Types are not coerced. The string "30", true and null all fall back to the default
            // 7, Bool on a number gives its default, and Str on a number gives null. A top-level
            // array or broken text parses to null.
            var d = Json.Ler("{\"a\":\"30\",\"b\":true,\"c\":12,\"d\":null,\"e\":{\"f\":1}}");
            Assert.Equal(7, Json.Num(d, "a", 7));
            Assert.Equal(7, Json.Num(d, "b", 7));
            Assert.Equal(12, Json.Num(d, "c", 7));
            Assert.Equal(7, Json.Num(d, "d", 7));
            Assert.False(Json.Bool(d, "c", false));
            Assert.True(Json.Bool(d, "b", false));
            Assert.Null(Json.Str(d, "c"));
            Assert.Equal(1, Json.Num(Json.Obj(d, "e"), "f", 0));
            Assert.Null(Json.Ler("[1,2]"));
            Assert.Null(Json.Ler("{quebrado"));
        }

        [Fact]
        public void AplicarRecusaRepeticaoForaDaJanela() {
            Ajuda.Limpar();
            string pc = Reg.Id(), erro = null;
            Func<long, Cfg> aplicar = em => {
                var b = Ajuda.Politica(pc, em);
                return Configuracao.Aplicar(Convert.ToBase64String(b), Ajuda.Assinar(b), out erro);
            };
            // The first accepted emitido, 1000, becomes MaiorEmitido. 400 is 600 below it and
            // still passes, while 399 is 601 below and is refused. Accepting an older value leaves
            // MaiorEmitido at 1000.
            Assert.NotNull(aplicar(1000));
            Assert.Equal(1000, Reg.LerLong("MaiorEmitido"));
            Assert.NotNull(aplicar(400));
            Assert.Null(aplicar(399));
            Assert.Equal("configuracao antiga (repeticao)", erro);
            Assert.Equal(1000, Reg.LerLong("MaiorEmitido"));
            var b2 = Ajuda.Politica(pc, 2000);
            // The last three bytes are 0}}, so this turns opacidade 30 into 31, while the
            // signature still covers the unchanged bytes.
            b2[b2.Length - 3] ^= 1;
            Assert.Null(Configuracao.Aplicar(Convert.ToBase64String(b2), Ajuda.Assinar(Ajuda.Politica(pc, 2000)), out erro));
            Assert.Equal("assinatura invalida", erro);
        }

        [Fact]
        public void FilaDeEventosRetiraEDevolveNaOrdem() {
            Ajuda.Limpar();
            for (int i = 0; i < 5; i++) Eventos.Registrar("e" + i, i);
            // Session -1 leaves the event without a sessao key, as checked below.
            Eventos.Registrar("com_usuario", -1, "ana", new Dictionary<string, object> { { "x", 1 } });
            // Retirar takes the oldest four and leaves two in the file. Devolver puts e0 back
            // after those two, not at the front, and an emptied queue returns an empty list.
            var primeiros = Eventos.Retirar(4);
            Assert.Equal(new[] { "e0", "e1", "e2", "e3" }, primeiros.Select(e => (string)e["tipo"]));
            Assert.Equal(2, Ajuda.Fila().Count);
            Eventos.Devolver(primeiros.Take(1).ToList());
            var resto = Eventos.Retirar(10);
            Assert.Equal(new[] { "e4", "com_usuario", "e0" }, resto.Select(e => (string)e["tipo"]));
            Assert.False(resto[1].ContainsKey("sessao"));
            Assert.Equal("ana", resto[1]["usuario"]);
            Assert.Empty(Eventos.Retirar(10));
        }

        [Fact]
        public void MaisNovaSoParaVersaoMaior() {
            Assert.True(Atualizador.MaisNova("0.7.0", "0.6.0"));
            Assert.True(Atualizador.MaisNova("0.6.0.1", "0.6.0"));
            Assert.False(Atualizador.MaisNova("0.6.0", "0.6.0"));
            Assert.False(Atualizador.MaisNova("0.5.9", "0.6.0"));
            Assert.False(Atualizador.MaisNova(null, "0.6.0"));
            Assert.False(Atualizador.MaisNova("abc", "0.6.0"));
        }
    }
}
