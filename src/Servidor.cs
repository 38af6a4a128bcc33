using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace TieMark
{
    // chamadas HTTPS ao painel. Sem bibliotecas externas: só o .NET Framework 4.x.
    internal static class Servidor
    {
        // só aceita endereço https (ou http de loopback, para testes locais)
        public static bool UrlPermitida(string url)
        {
            // A malformed or empty address is rejected here, so the request below never runs for
            // it.
            Uri u;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u)) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            // Plain http passes only for a loopback host; any other scheme is refused.
            return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
        }

        public static Dictionary<string, object> Post(string baseUrl, string pin, string caminho,
                                                      Dictionary<string, object> corpo, string token,
                                                      int timeoutMs, out int status)
        {
            status = 0;
            if (!UrlPermitida(baseUrl))
                throw new InvalidOperationException("endereço do servidor não permitido (use https)");

            // TrimEnd keeps a trailing slash in the saved address from doubling the slash before
            // the path, which always starts with '/'.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + caminho);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.UserAgent = "TieMark/" + Programa.Versao;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // Every call opens a fresh connection, so the certificate callback set below runs for
            // each request.
            req.KeepAlive = false;
            // A redirect could send the bearer token to another host, so any 3xx comes back as a
            // status instead of being followed.
            req.AllowAutoRedirect = false;
            if (token != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            FixarCertificado(req, pin);

            byte[] bytes = Encoding.UTF8.GetBytes(Json.Gerar(corpo));
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

            HttpWebResponse resp;
            // HttpWebRequest throws on 4xx/5xx. The catch keeps that response so its JSON error
            // body and status reach the caller. Only failures with no HTTP response, such as DNS,
            // TLS or timeout errors, propagate.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            {
                resp = we.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            {
                status = (int)resp.StatusCode;
                using (StreamReader leitor = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // At most 512K characters of the body are read. A longer body is cut off here
                    // before Json.Ler sees it.
                    char[] buf = new char[512 * 1024];
                    int n = leitor.ReadBlock(buf, 0, buf.Length);
                    return Json.Ler(new string(buf, 0, n));
                }
            }
        }

        // Chama o pinning só quando veio PIN; sem PIN vale a
        // validação normal da CA. PIN mal formado = falha por segurança,
        // nunca aceitar "qualquer certificado".
        private static void FixarCertificado(HttpWebRequest req, string pin)
        {
            // Colons are removed so a pin copied in "AB:CD:..." form compares the same as bare
            // hex.
            string pinLimpo = (pin ?? "").Replace(":", "").Trim();
            req.ServerCertificateValidationCallback = (s, cert, chain, erros) =>
            {
                // With no pin, only the normal chain and name checks decide. With a pin, only the
                // SHA-256 of the server's DER certificate decides, in any letter case. A pin that
                // is not exactly that 64-char hex never matches, so the connection fails.
                if (pinLimpo.Length == 0) return erros == SslPolicyErrors.None;
                using (SHA256 sha = SHA256.Create())
                {
                    string h = BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "");
                    return string.Equals(h, pinLimpo, StringComparison.OrdinalIgnoreCase);
                }
            };
        }

        // baixa a atualização para o arquivo; devolve o sha256 ou null se a resposta não for 200
        public static string Baixar(string baseUrl, string pin, string token,
                                    string destino, long maxBytes, int timeoutMs, out int status)
        {
            status = 0;
            if (!UrlPermitida(baseUrl))
                throw new InvalidOperationException("endereço do servidor não permitido (use https)");

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/agente/v1/download");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.UserAgent = "TieMark/" + Programa.Versao;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = false;
            req.AllowAutoRedirect = false;
            // Unlike Post, the token here is always sent, so callers must have registered first.
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            FixarCertificado(req, pin);

            byte[] corpo = Encoding.UTF8.GetBytes("{}");
            req.ContentLength = corpo.Length;
            using (Stream s = req.GetRequestStream()) s.Write(corpo, 0, corpo.Length);

            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            {
                resp = we.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            {
                status = (int)resp.StatusCode;
                // A non-200 reply returns null before the destination file is opened, so that file
                // is left untouched.
                if (status != 200) return null;
                // ContentLength is -1 when the server sends no length. This early check only
                // catches a declared size over the limit, and the running total below enforces it
                // for chunked bodies.
                if (resp.ContentLength > maxBytes)
                    throw new InvalidDataException("arquivo grande demais");
                long total = 0;
                using (SHA256 sha = SHA256.Create())
                using (Stream entrada = resp.GetResponseStream())
                using (FileStream saida = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = entrada.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        // The check comes before the write, so at most maxBytes are ever written
                        // to the file.
                        if (total > maxBytes) throw new InvalidDataException("arquivo grande demais");
                        saida.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                    }
                    // Finalising with an empty block gives a hash of exactly the bytes written.
                    // Example: an empty body yields the SHA-256 of zero bytes.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return BitConverter.ToString(sha.Hash).Replace("-", "");
                }
            }
        }

        // ---------- dados da máquina para o registro ----------
        public static string IpLocal()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    // The first IPv4 address of the first interface that is up and not loopback
                    // wins. If none exists, or enumeration throws, the result is null.
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            return ip.Address.ToString();
                    }
                }
            }
            catch { }
            return null;
        }

        public static string NomeSo()
        {
            try
            {
                // The 64-bit view is forced so a 32-bit process reads the real key and not the
                // WOW64 copy.
                using (RegistryKey raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey chave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string nome = (chave.GetValue("ProductName") ?? "Windows").ToString();
                    object build = chave.GetValue("CurrentBuildNumber");
                    // Windows 11 still reports "Windows 10" in ProductName, so the build number
                    // decides. Example: build 22631 becomes "Windows 11". A non-numeric build
                    // throws and the catch returns "Windows".
                    if (build != null && int.Parse(build.ToString()) >= 22000)
                        nome = nome.Replace("Windows 10", "Windows 11");
                    return nome + " " + (chave.GetValue("DisplayVersion") ?? "") + " (build " + build + ")";
                }
            }
            catch { return "Windows"; }
        }

        public static string Dominio()
        {
            try
            {
                string d = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return string.IsNullOrEmpty(d) ? null : d;  // vazio => null, para virar undefined no JS
            }
            catch { return null; }
        }

        // troca a chave de registro pelo token; grava o token e marca o PC
        public static bool Registrar()
        {
            string baseUrl = Reg.Ler("Servidor"), chave = Reg.Ler("ChaveRegistro");
            // Without both an address and a one-time key there is nothing to exchange, so no
            // request is made.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(chave)) return false;
            Dictionary<string, object> corpo = new Dictionary<string, object>
            {
                {"chave", chave}, {"guid", Reg.Id()},
                {"nome", Environment.MachineName},
                {"dominio", Dominio()}, {"so", NomeSo()},
                {"versao", Programa.Versao}
            };
            int status;
            // No token yet, hence null. The 20 s timeout covers both connect and read.
            Dictionary<string, object> r = Post(baseUrl, Reg.Ler("Pin"), "/agente/v1/registro", corpo, null, 20000, out status);
            if (status == 200 && Json.Str(r, "token") != null)
            {
                Reg.Gravar("Token", Json.Str(r, "token"));
                // A missing pcId is stored as "0".
                Reg.Gravar("PcId", Json.Num(r, "pcId", 0).ToString());
                Reg.Gravar("ChaveRegistro", null);          // não deixa a chave guardada
                Log.Gravar("registrado no painel como PC " + Json.Num(r, "pcId", 0));
                return true;
            }
            Log.Gravar("registro recusado (HTTP " + status + "): " + Json.Str(r, "erro"));
            // 401 means the key was refused, so it is cleared and retries stop using it. Other
            // failures keep it for a later attempt.
            if (status == 401) Reg.Gravar("ChaveRegistro", null);
            return false;
        }
    }
}
