using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace TieMark
{
    // Rota de atualização automática:
    //   - o .exe novo é baixado para a pasta de dados do serviço e só é
    //     executado se o SHA-256 conferir com o assinado na configuração;
    //   - o instalador novo é quem faz o backup, instala e espera o serviço
    //     CONFIRMAR a versão nova; se não confirmar, ele mesmo restaura o
    //     backup;
    //   - falha de assinatura ou de instalação vai para o registro e para o
    //     servidor; a mesma versão só é tentada de novo depois de 6 horas,
    //     ou de 24 horas depois de uma falha.
    static class Atualizador
    {
        public const long MaxBytes = 20L * 1024 * 1024;
        static int rodando;

        static string Pasta { get { return Path.Combine(Programa.PastaDados, "atualizacao"); } }
        static string ExeNovo { get { return Path.Combine(Pasta, "TieMark-novo.exe"); } }

        public static bool MaisNova(string oferecida, string atual)
        {
            Version o, a;
            // Null or unparsable versions count as not newer, so a malformed offer is ignored.
            return Version.TryParse(oferecida ?? "", out o)
                && Version.TryParse(atual ?? "", out a) && o > a;
        }

        // Uma tentativa a cada 6 h por versão, no máximo, e 24 h depois de
        // uma falha; o registro sobrevive ao serviço e à troca de versão.
        static bool Bloqueada(string versao)
        {
            // Each pair holds a registry key and its lockout in seconds: 86400 is 24 h after a
            // failure and 21600 is 6 h after an attempt. A value is "versão|instante"; any other
            // format does not block.
            foreach (var par in new[] { new[] { "AtualizacaoFalhou", "86400" },
                                        new[] { "AtualizacaoTentada", "21600" } })
            {
                string atual = Reg.Ler(par[0]);
                string[] p;
                long quando;
                if (!string.IsNullOrEmpty(atual) && (p = atual.Split('|')).Length == 2
                    && p[0] == versao && long.TryParse(p[1], out quando)
                    && Programa.Agora - quando < long.Parse(par[1]))
                    return true;
            }
            return false;
        }

        // Aplica em segundo plano, para o polling não travar.
        public static void Avaliar(Cfg c, Func<bool> parar)
        {
            if (c == null || c.AtualizaVersao == null
                || !MaisNova(c.AtualizaVersao, Programa.Versao) || Bloqueada(c.AtualizaVersao)) return;
            // Only one update thread runs at a time. A second call while one is running returns
            // without doing anything, and the flag is reset in the finally block.
            if (Interlocked.CompareExchange(ref rodando, 1, 0) != 0) return;
            string versao = c.AtualizaVersao;
            new Thread(() =>
            {
                try { Executar(versao, parar); }
                catch (Exception e)
                {
                    Log.Gravar("atualização para v" + versao + " falhou: " + e.Message);
                    Eventos.Registrar("atualizacao_falhou", -1, null,
                        new Dictionary<string, object> {
                            { "de", Programa.Versao }, { "para", versao },
                            { "etapa", "download" }, { "motivo", e.Message } });
                }
                finally { Interlocked.Exchange(ref rodando, 0); }
            }) { IsBackground = true, Name = "atualizar" }.Start();
        }

        static void Executar(string versao, Func<bool> parar)
        {
            var rnd = new Random();
            // Espalha os downloads numa janela de até 20 min.
            int espera = rnd.Next(0, 1200);
            Log.Gravar("versão nova v" + versao + " oferecida pelo servidor; baixo em " + espera + " s");
            // The wait is done in 1 s steps so a stop request ends it within about a second.
            for (int i = 0; i < espera; i++)
            {
                if (parar()) return;
                Thread.Sleep(1000);
            }

            // Reler a configuração: entre a oferta e o sorteio o servidor
            // pode ter retirado ou trocado a versão; em dúvida, não baixa.
            Cfg c = Configuracao.Atual();
            // The delay can span many minutes, so the offer is compared again against a fresh
            // configuration; a withdrawn or replaced version stops here without any download.
            if (c.AtualizaVersao != versao || !MaisNova(versao, Programa.Versao)) return;

            string url = Reg.Ler("Servidor"), token = Reg.Ler("Token");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token)) return;
            Directory.CreateDirectory(Pasta);
            int http = 0;
            string sha = null;
            for (int t = 0; t < 6 && !parar(); t++)
            {
                sha = Servidor.Baixar(url, Reg.Ler("Pin"), token, ExeNovo, MaxBytes, 120000, out http);
                // These codes will not improve with a retry, so the loop stops. Other results are
                // retried up to 6 times, 60 to 300 s apart.
                if (http == 200 || http == 401 || http == 404 || http == 429) break;
                Thread.Sleep(TimeSpan.FromSeconds(60 + rnd.Next(0, 240)));
            }
            if (http != 200) throw new Exception("download HTTP " + http);
            // A null hash from a failed or oversized download also fails this comparison, so only
            // a file matching the signed SHA-256 is ever started. The failure mark then blocks
            // this version for 24 hours.
            if (!string.Equals(sha, c.AtualizaSha, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(ExeNovo); } catch { }
                Reg.Gravar("AtualizacaoFalhou", versao + "|" + Programa.Agora);
                Eventos.Registrar("atualizacao_falhou", -1, null,
                    new Dictionary<string, object> {
                        { "de", Programa.Versao }, { "para", versao }, { "etapa", "assinatura" },
                        { "motivo", "SHA-256 do arquivo baixado não confere com o assinado" } });
                Log.Gravar("arquivo baixado NÃO confere com o SHA-256 assinado: descartado");
                return;
            }
            // The attempt is recorded before the installer starts, so even if the process never
            // reports back, the same version is not fetched again for 6 hours.
            Reg.Gravar("AtualizacaoTentada", versao + "|" + Programa.Agora);
            Eventos.Registrar("atualizacao_iniciada", -1, null,
                new Dictionary<string, object> {
                    { "de", Programa.Versao }, { "para", versao } });
            // Pushes the start event out now, because the service may be replaced before its next
            // regular send.
            Eventos.EnviarAgora(5000);
            Log.Gravar("SHA-256 confere; chamando o instalador da v" + versao);
            Process.Start(new ProcessStartInfo(ExeNovo, "/atualizar " + versao)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Pasta
            });
        }

        // Caminho da linha de comando, em processo elevado separado do
        // serviço; a restauração em caso de falha é feita aqui.
        public static int Instalar(string versaoEsperada)
        {
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
            if (!admin) return 3;
            // This executable is the new version, so it installs only when the service asked for
            // exactly this version. Otherwise it exits with code 4 and changes nothing.
            if (versaoEsperada != Programa.Versao)
            {
                Log.Gravar("/atualizar: versão esperada " + versaoEsperada + " mas sou " + Programa.Versao);
                return 4;
            }
            string dir = Programa.PastaInstalacao;
            string exeAtual = Path.Combine(dir, "TieMark.exe");
            string exeAnterior = Path.Combine(dir, "TieMark.anterior.exe");
            string versaoAntes = Reg.Ler("VersaoInstalada");
            try
            {
                // The backup is taken before the installer runs, so the restore in the catch block
                // has the old program to put back.
                if (File.Exists(exeAtual)) File.Copy(exeAtual, exeAnterior, true);
                int rc = Instalador.Instalar(null);
                if (rc != 0) throw new Exception("instalador devolveu " + rc);
                // Polls for up to about 45 s for the new service to write its own version into the
                // registry, which is the confirmation the installer waits for.
                for (int i = 0; i < 45 && Reg.Ler("VersaoInstalada") != Programa.Versao; i++)
                    Thread.Sleep(1000);
                if (Reg.Ler("VersaoInstalada") != Programa.Versao)
                    throw new Exception("o serviço novo não confirmou a versão");
                // Dar 20 s ao serviço novo antes de declarar vitória: se ele
                // cair logo depois de subir, a restauração ainda é executada aqui.
                Thread.Sleep(20000);
                if (!Instalador.Rodando()) throw new Exception("o serviço novo caiu logo depois de subir");
                // Success clears the failure mark, so a later offer is not blocked by an earlier
                // failure.
                Reg.Gravar("AtualizacaoFalhou", null);
                Log.Gravar("atualizado sozinho de v" + versaoAntes + " para v" + Programa.Versao);
                return 0;
            }
            catch (Exception e)
            {
                Log.Gravar("atualização falhou (" + e.Message + "); voltando para a versão anterior");
                // The mark uses the version this installer carries, which is the same version
                // string the service checks in Bloqueada.
                Reg.Gravar("AtualizacaoFalhou", Programa.Versao + "|" + Programa.Agora);
                Eventos.Registrar("atualizacao_falhou", -1, null,
                    new Dictionary<string, object> {
                        { "de", versaoAntes }, { "para", Programa.Versao },
                        { "etapa", "instalacao" }, { "motivo", e.Message } });
                // An error during restore is only logged, and exit code 5 is returned either way.
                try { Instalador.Restaurar(exeAnterior, exeAtual); }
                catch (Exception e2) { Log.Gravar("ERRO ao voltar para a versão anterior: " + e2.Message); }
                return 5;
            }
        }
    }
}
