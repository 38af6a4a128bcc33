/*
 * Keeps the configuration currently in force. The signed policy stored in the protected registry
 * key is verified again on each read unless its raw text is unchanged. A new policy is written
 * only after its signature, computer id and issue time pass. The cached fields are read and set
 * under one lock in Atual.
 */
using System;
using System.Collections.Generic;

namespace TieMark {
    // Vale a ultima configuracao assinada guardada no registro.
    static class Configuracao {
        static readonly object trava = new object();
        static string cacheBruto, ultimoErro;
        static Cfg cache;

        public static Cfg Atual() {
            lock (trava) {
                string b64 = Reg.Ler("ConfigAssinada"), sig = Reg.Ler("ConfigAssinatura");
                if (string.IsNullOrEmpty(b64) || string.IsNullOrEmpty(sig))
                    return cache ?? Cfg.Local();
                string bruto = b64 + "|" + sig;
                // The cache key is the base64 text joined with the signature, so an unchanged
                // registry skips the RSA check.
                if (bruto == cacheBruto && cache != null) return cache;

                string erro;
                var c = Validar(b64, sig, out erro);
                if (c == null) {
                    if (bruto != ultimoErro) {
                        ultimoErro = bruto;   // registra uma vez, nao a cada ciclo
                        Log.Gravar("configuração guardada inválida (" + erro + "); mantendo a anterior");
                        Eventos.Registrar("config_rejeitada", -1, null, new Dictionary<string, object> { { "motivo", "registro adulterado: " + erro } });
                    }
                    // A rejected stored value never replaces the cache, so the previous good
                    // config stays in force.
                    return cache ?? Cfg.Local();
                }
                cacheBruto = bruto; cache = c;
                return c;
            }
        }

        // So interpreta config ja verificada (assinatura + pc).
        public static Cfg Validar(string brutoB64, string sigB64, out string erro) {
            erro = null;
            byte[] bruto, sig;
            try { bruto = Convert.FromBase64String(brutoB64); sig = Convert.FromBase64String(sigB64); }
            catch { erro = "base64"; return null; }
            // The public key is read from the protected registry on each call, and Reg.Id() may
            // create and store a new id on first use.
            if (!Assinatura.Verificar(bruto, sig, Reg.Ler("ChavePublica"))) { erro = "assinatura invalida"; return null; }
            return Cfg.Interpretar(bruto, Reg.Id(), out erro);
        }

        public static Cfg Aplicar(string brutoB64, string sigB64, out string erro) {
            var c = Validar(brutoB64, sigB64, out erro);
            if (c == null) return null;
            long maior = Reg.LerLong("MaiorEmitido", 0);
            // Example: with MaiorEmitido at 10000, emitido 9400 is accepted and 9399 is rejected.
            if (c.Emitido < maior - 600) { erro = "configuracao antiga (repeticao)"; return null; } // tolera 10 min de desvio
            Reg.Gravar("ConfigAssinada", brutoB64);
            Reg.Gravar("ConfigAssinatura", sigB64);
            // The high-water mark only moves forward, so an accepted older policy inside the
            // tolerance leaves it unchanged.
            if (c.Emitido > maior) Reg.Gravar("MaiorEmitido", c.Emitido.ToString());
            return c;
        }
    }
}
