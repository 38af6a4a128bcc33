using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.ServiceProcess;
using System.Threading;

namespace TieMark
{
    /// <summary>
    /// Serviço padrão Windows. Três coisas apenas: manter o overlay rodando na sessão de
    /// cada usuário logado, obedecer qualquer parada pedida e sinalizar para o painel.
    /// Regras e intervalo vêm da configuração assinada baixada pelo sinal.
    /// O serviço não contém política: aplica o que o painel manda.
    /// </summary>
    class Servico : ServiceBase
    {
        // OnCustomCommand(200) é a parada autorizada. Sem autorização registrada,
        // o pedido é ignorado e o painel é avisado.

        class Filho
        {
            public IntPtr Processo;
            public int Pid;
            public string Usuario;
        }

        private const int WTSActive = 0;
        private const int WTSDisconnected = 4;
        private const int WTSUserName = 5;

        private volatile bool parar;
        private Thread laco;
        private Thread sinal;
        private readonly Dictionary<int, Filho> filhos = new Dictionary<int, Filho>();
        private readonly Dictionary<int, DateTime> falhou = new Dictionary<int, DateTime>();
        private readonly Dictionary<int, DateTime> desconectadaDesde = new Dictionary<int, DateTime>();
        private readonly Dictionary<int, string> usuariosSessao = new Dictionary<int, string>();
        private readonly AutoResetEvent acordar = new AutoResetEvent(false);
        private readonly ManualResetEvent sinalizar = new ManualResetEvent(false);
        private readonly object trava = new object();
        private bool? trocaAplicada;
        private DateTime ultimoVivo = DateTime.MinValue;

        public Servico()
        {
            ServiceName = Programa.NomeServico;
            // With CanStop false, the service controller cannot stop the service. The only ways
            // out are shutdown and command 200.
            CanStop = false;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // Antes de qualquer coisa: endurece as pastas contra não-administrador.
            try { Seguranca.ProtegerPastas(); Reg.Proteger(); }
            catch (Exception e) { Log.Gravar("proteger pastas/registro: " + e.Message); }
            Log.Gravar("serviço iniciado (v" + Programa.Versao + ")");

            DetectarLacuna();

            // An upgrade event is raised only when a different earlier version was recorded. A
            // first install (null) raises none.
            string antes = Reg.Ler("VersaoInstalada");
            if (antes != null && antes != Programa.Versao)
                Eventos.Registrar("atualizado", -1, null, new Dictionary<string, object> { { "de", antes }, { "para", Programa.Versao } });
            Reg.Gravar("VersaoInstalada", Programa.Versao);
            // Começou a rodar: qualquer "desligamento limpo" antigo deixa de valer.
            Reg.Gravar("DesligamentoLimpo", null);
            Reg.Gravar("ParadaAutorizada", null);
            Reg.Gravar("MotivoParada", null);

            Eventos.Registrar("servico_iniciado", -1, null, new Dictionary<string, object> { { "versao", Programa.Versao } });
            laco = new Thread(Laco) { IsBackground = true, Name = "sessoes" };
            sinal = new Thread(LacoSinal) { IsBackground = true, Name = "sinal" };
            laco.Start();
            sinal.Start();
            new Thread(LacoAguardar) { IsBackground = true, Name = "aguardar" }.Start();
        }

        /// <summary>
        /// Ficou algum tempo sem rodar sem desligamento limpo nem parada autorizada?
        /// Registra a interrupção para o painel ver o período.
        /// </summary>
        private void DetectarLacuna()
        {
            long ultimo = Reg.LerLong("UltimoVivo", 0);
            if (ultimo <= 0) return;                      // primeira execução: não há lacuna
            long agora = Programa.Agora;
            // Momento em que o sistema foi ligado, pelo tempo de atividade.
            long esperado = agora - (long)(Nativo.GetTickCount64() / 1000);
            bool limpo = Reg.Ler("DesligamentoLimpo") == "1";
            bool autorizada = Reg.ParadaAutorizada(1800);
            if (limpo || autorizada) return;
            // The last heartbeat is written every 5 s. A value more than 30 s after this boot
            // means the service died while the system kept running. Anything earlier means the
            // whole machine went down.
            if (ultimo > esperado + 30)
            {
                // A última batida é POSTERIOR a quando o sistema julga ter ligado:
                // o serviço parou sem o sistema reiniciar.
                Eventos.Registrar("servico_interrompido", -1, null, new Dictionary<string, object> { { "segundos", agora - ultimo }, { "ultimoVivo", ultimo } });
            }
            else
                Eventos.Registrar("desligamento_inesperado", -1, null, new Dictionary<string, object> { { "ultimoVivo", ultimo } });
        }

        /// <summary>Desligar-se com tempo suficiente: manda o que deu para mandar agora.</summary>
        protected override void OnShutdown()
        {
            Reg.Gravar("DesligamentoLimpo", "1");
            Eventos.Registrar("desligamento", -1);
            Eventos.EnviarAgora(3000);
            Encerrar();
        }

        /// <summary>Desligamento autorizado pelo painel (comando 200).</summary>
        protected override void OnCustomCommand(int comando)
        {
            if (comando != Programa.ComandoParar) return;
            // The stop request is accepted only if a stop authorization is found in the registry
            // within the window passed here. A shutdown check at start uses a wider window (1800).
            if (!Reg.ParadaAutorizada(120))
            {
                Log.Gravar("pedido de parada SEM autorização: ignorado");
                Eventos.Registrar("parada_negada", -1);
                // Waking the signal loop sends the parada_negada event now instead of at the next
                // interval.
                sinalizar.Set();                          // avisa o painel que isso aconteceu
                return;
            }
            string motivo = Reg.Ler("MotivoParada") ?? "autorizada";
            Log.Gravar("parada autorizada: " + motivo);
            Eventos.Registrar("servico_parado", -1, null, new Dictionary<string, object> { { "motivo", motivo } });
            Eventos.EnviarAgora(4000);
            Reg.Gravar("DesligamentoLimpo", "1");
            // Encerrar and Stop run on their own thread, so this handler returns to the service
            // controller first.
            new Thread(() => { Encerrar(); Stop(); }) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            // Chega aqui quando o Windows desliga; a parada do serviço é ignorada (CanStop=false).
            Encerrar();
        }

        private void Encerrar()
        {
            parar = true;
            acordar.Set();
            sinalizar.Set();
            // The lock keeps this loop from racing a Verificar pass that is adding or removing
            // children.
            lock (trava)
            {
                foreach (var f in filhos.Values)
                {
                    Nativo.TerminateProcess(f.Processo, 0);
                    Nativo.CloseHandle(f.Processo);
                }
                filhos.Clear();
            }
        }

        protected override void OnSessionChange(SessionChangeDescription d)
        {
            try
            {
                int id = d.SessionId;
                if (d.Reason == SessionChangeReason.SessionLogon)
                {
                    string usuario = Usuario(id);
                    // These are the other sessions that have a user at the moment of this logon.
                    // Any entry produces a troca_usuario event.
                    var outras = Sessoes().Where(s => s.Id != id && !string.IsNullOrEmpty(s.Usuario)).Select(s => s.Usuario).ToList();
                    Eventos.Registrar("sessao_logon", id, usuario);
                    if (outras.Count > 0)   // a suspeita típica: login sem logoff na máquina
                        Eventos.Registrar("troca_usuario", id, usuario, new Dictionary<string, object> { { "sessoesAbertas", outras } });
                }
                else if (d.Reason == SessionChangeReason.SessionLogoff)
                {
                    string usuario;
                    // At logoff the session can no longer be queried, so the user comes from the
                    // cache filled in Verificar. It is null if no pass ever saw a user in that
                    // session.
                    lock (trava)
                        usuariosSessao.TryGetValue(id, out usuario);
                    Eventos.Registrar("sessao_logoff", id, usuario);
                }
            }
            catch (Exception e) { Log.Gravar("sessão: " + e.Message); }
            acordar.Set();
        }

        private void Laco()
        {
            while (!parar)
            {
                try
                {
                    // parar is checked again inside the lock. Encerrar sets it before taking the
                    // same lock, so no overlay can be opened after Encerrar has emptied filhos.
                    lock (trava)
                        if (!parar)
                            Verificar();

                    // Reescreve a cada 5 s; se a máquina travar de vez, o último valor
                    // visível é o do momento do travamento.
                    if ((DateTime.UtcNow - ultimoVivo).TotalSeconds >= 5)
                    {
                        // UltimoVivo is written here and read by DetectarLacuna on the next start.
                        Reg.Gravar("UltimoVivo", Programa.Agora.ToString());
                        ultimoVivo = DateTime.UtcNow;
                    }
                }
                catch (Exception e) { Log.Gravar("serviço: " + e); }
                acordar.WaitOne(3000);
            }
        }

        private void Verificar()
        {
            var cfg = Configuracao.Atual();
            var sessoes = Sessoes();
            foreach (var s in sessoes)
                if (!string.IsNullOrEmpty(s.Usuario)) usuariosSessao[s.Id] = s.Usuario;
            var ativas = sessoes.Where(s => s.Estado == WTSActive && !string.IsNullOrEmpty(s.Usuario))
                                .ToDictionary(s => s.Id, s => s.Usuario);

            // Encerrou ou trocou de usuário: sai.
            foreach (int id in new List<int>(filhos.Keys))
            {
                var f = filhos[id];
                // WaitForSingleObject with a zero timeout only polls the handle. 258
                // (WAIT_TIMEOUT) means the overlay process is still running; any other result
                // counts as exited.
                bool vivo = Nativo.WaitForSingleObject(f.Processo, 0) == 258;   // WAIT_TIMEOUT
                string usuarioAgora;
                // The entry is dropped when the process has exited, or when the same session id
                // now belongs to a different user. In the second case the running overlay is
                // killed so the next pass opens one labelled with the new user.
                if (!vivo || (ativas.TryGetValue(id, out usuarioAgora) && usuarioAgora != f.Usuario))
                {
                    if (vivo)
                        Nativo.TerminateProcess(f.Processo, 0);
                    else if (ativas.ContainsKey(id))
                        Eventos.Registrar("marca_reaberta", id, f.Usuario);
                    // The handle is closed in every removal path. Filho.Processo is owned by this
                    // dictionary, and Encerrar also closes what is left in it.
                    Nativo.CloseHandle(f.Processo);
                    filhos.Remove(id);
                }
            }

            // Sessão ativa sem overlay: abre (uma tentativa por minuto por sessão).
            foreach (var p in ativas)
            {
                if (filhos.ContainsKey(p.Key)) continue;
                DateTime quando;
                // A failed Abrir blocks new attempts for that session for 60 s, so a session that
                // keeps failing costs one attempt and one overlay_falhou event per minute.
                if (falhou.TryGetValue(p.Key, out quando) && (DateTime.Now - quando).TotalSeconds < 60) continue;
                var f = Abrir(p.Key, p.Value);
                if (f != null)
                {
                    filhos[p.Key] = f;
                    // After a success the failure timestamp is cleared, so a later failure waits
                    // only its own 60 s.
                    falhou.Remove(p.Key);
                    Log.Gravar("marca aberta na sessão " + p.Key + " para " + p.Value + " (pid " + f.Pid + ")");
                }
                else
                {
                    falhou[p.Key] = DateTime.Now;
                    Eventos.Registrar("overlay_falhou", p.Key, p.Value);
                }
            }

            // Sessão desconectada há mais que o limite: encerra a sessão (auditado).
            var agora = DateTime.UtcNow;
            foreach (var s in sessoes.Where(s => s.Estado == WTSDisconnected && !string.IsNullOrEmpty(s.Usuario)))
                if (!desconectadaDesde.ContainsKey(s.Id)) desconectadaDesde[s.Id] = agora;
            // Sessions that reconnected or disappeared are dropped, so a reconnect resets the
            // timer.
            foreach (int id in new List<int>(desconectadaDesde.Keys))
                if (!sessoes.Any(s => s.Id == id && s.Estado == WTSDisconnected))
                    desconectadaDesde.Remove(id);
            if (cfg.SessaoModo == "encerrar")
            {
                foreach (var p in new List<KeyValuePair<int, DateTime>>(desconectadaDesde))
                {
                    double min = (agora - p.Value).TotalMinutes;
                    // Example: with SessaoMinutos = 30, a session first seen disconnected 29.9 min
                    // ago is skipped and logged off on a pass after it reaches 30.
                    if (min < cfg.SessaoMinutos) continue;
                    string usuario;
                    usuariosSessao.TryGetValue(p.Key, out usuario);
                    if (Nativo.WTSLogoffSession(IntPtr.Zero, p.Key, false))
                        Eventos.Registrar("sessao_encerrada", p.Key, usuario,
                            new Dictionary<string, object> { { "minutosDesconectada", (int)min }, { "politica", cfg.SessaoMinutos } });
                    else
                        Log.Gravar("não consegui encerrar a sessão " + p.Key + ": " + Marshal.GetLastWin32Error());
                    // The entry is removed even when the logoff call fails. If the session is
                    // still disconnected, the next pass re-adds it with a fresh time, so a retry
                    // waits one more full limit.
                    desconectadaDesde.Remove(p.Key);
                }
            }

            // Troca rápida de usuários bloqueada por política, aplicada e registrada — ligada OU desligada.
            if (trocaAplicada != cfg.BloquearTroca)
                try
                {
                    if (Reg.AplicarTrocaRapida(cfg.BloquearTroca))
                        Eventos.Registrar("troca_rapida", -1, null, new Dictionary<string, object> { { "bloqueada", cfg.BloquearTroca } });
                    // The value is marked as applied even when AplicarTrocaRapida returns false.
                    // Only an exception leaves it unset, and in that case the next pass tries
                    // again.
                    trocaAplicada = cfg.BloquearTroca;
                }
                catch (Exception e) { Log.Gravar("troca rápida: " + e.Message); }
        }

        // ---- sinalização pull (fora da thread do serviço, nunca a bloqueia) ----

        /// <summary>Instantâneo das sessões com usuário: quem está, se o overlay está de pé.</summary>
        private List<Dictionary<string, object>> EstadoSessoes(Cfg cfg)
        {
            var lista = new List<Dictionary<string, object>>();
            lock (trava)
            {
                foreach (var s in Sessoes())
                {
                    if (string.IsNullOrEmpty(s.Usuario)) continue;
                    Filho f;
                    // The overlay counts as running only if a child is tracked for the session and
                    // its handle is not yet signalled.
                    bool vivo = filhos.TryGetValue(s.Id, out f) && Nativo.WaitForSingleObject(f.Processo, 0) == 258;
                    var o = new Dictionary<string, object>();
                    o["id"] = s.Id;
                    o["usuario"] = s.Usuario;
                    o["estado"] = s.Estado == WTSActive ? "ativa" : "desconectada";
                    // Marca d'água "de pé" só faz sentido na sessão ativa com a marca prevista ligada.
                    o["marca"] = s.Estado == WTSActive && vivo && cfg.MarcaLigada();
                    DateTime desde;
                    if (desconectadaDesde.TryGetValue(s.Id, out desde))
                        o["desconectadaMin"] = (int)(DateTime.UtcNow - desde).TotalMinutes;
                    lista.Add(o);
                }
            }
            return lista;
        }

        private void LacoSinal()
        {
            var jitter = new Random();
            int falhas = 0;
            DateTime avisoRejeitada = DateTime.MinValue;
            // The two loops start at 3 s and 8 s, which keeps their first requests apart.
            Thread.Sleep(3000);
            while (!parar)
            {
                int espera = 60;
                try
                {
                    string servidor = Reg.Ler("Servidor");
                    if (string.IsNullOrEmpty(servidor)) { espera = 300; }
                    else
                    {
                        // Registra com o enlace único se ainda não tem identidade (uma vez por máquina).
                        if (string.IsNullOrEmpty(Reg.Ler("Token")) && !Servidor.Registrar())
                            throw new Exception("sem registro no painel");
                        string token = Reg.Ler("Token");
                        if (string.IsNullOrEmpty(token)) { espera = 3600; }
                        else
                        {
                            var cfg = Configuracao.Atual();
                            var eventos = Eventos.Retirar(200);
                            var body = new Dictionary<string, object>();
                            body["versao"] = Programa.Versao;
                            body["configAplicada"] = cfg.Versao;
                            body["marcaAtiva"] = cfg.MarcaLigada();        // se a política prevê a marca (não o que está desenhando)
                            body["uptime"] = (long)(Nativo.GetTickCount64() / 1000);
                            body["ipLocal"] = Servidor.IpLocal();
                            body["sessoes"] = EstadoSessoes(cfg);
                            body["eventos"] = eventos;
                            int status;
                            Dictionary<string, object> resp;
                            try { resp = Servidor.Post(servidor, Reg.Ler("Pin"), "/agente/v1/sinal", body, token, 20000, out status); }
                            catch { Eventos.Devolver(eventos); throw; }
                            if (status == 401)
                            {
                                // Token recusado: o PC foi removido do painel. A marca não é
                                // retirada — só a identidade; registra de novo em 1 h.
                                Log.Gravar("token recusado pelo servidor (PC removido do painel?). A marca continua com a última configuração.");
                                // Clearing the token makes the next pass try Servidor.Registrar
                                // again. The current configuration stays in force, and the
                                // events taken go back to the queue.
                                Reg.Gravar("Token", null);
                                Eventos.Devolver(eventos);
                                espera = 3600;
                            }
                            else
                            {
                                if (status != 200)
                                {
                                    Eventos.Devolver(eventos);
                                    throw new Exception("HTTP " + status);
                                }
                                // Configuração recebida: aplica ou recusa — nunca derruba.
                                string erro;
                                var novo = Configuracao.Aplicar(Json.Str(resp, "config"), Json.Str(resp, "assinatura"), out erro);
                                if (novo == null)
                                {
                                    Log.Gravar("configuração recebida RECUSADA: " + erro);
                                    // Avisa o painel disso também, no máximo 1 vez por hora.
                                    if ((DateTime.Now - avisoRejeitada).TotalMinutes >= 60)
                                    {
                                        avisoRejeitada = DateTime.Now;
                                        Eventos.Registrar("config_rejeitada", -1, null, new Dictionary<string, object> { { "motivo", erro } });
                                    }
                                }
                                else
                                {
                                    Reg.Gravar("UltimoSinalOk", Programa.Agora.ToString());
                                    // After a successful apply, the interval comes from the signed
                                    // configuration.
                                    espera = novo.Intervalo;
                                    // Avalia se há atualização a aplicar com a configuração nova.
                                    Atualizador.Avaliar(novo, () => parar);
                                    acordar.Set();
                                }
                                // falhas resets only after an answer other than 401, so a 401
                                // keeps the backoff count.
                                falhas = 0;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    falhas++;
                    // indisponível: recua até 15 min, com jitter (não vira flood quando o servidor volta)
                    espera = (int)Math.Min(900, 30 * Math.Pow(2, Math.Min(falhas, 5)));
                    // Only the first three failures and every 20th one after that are logged.
                    if (falhas <= 3 || falhas % 20 == 0) Log.Gravar("sinal falhou (" + falhas + "): " + e.Message);
                }
                // Reset clears any Set that arrived during this send, because the data just sent
                // already covers it. A Set made after this line still cuts the wait short.
                sinalizar.Reset();   // se avisaram enquanto mandava, já estamos indo
                // Adding 0–14 s of jitter spreads the requests from many machines.
                sinalizar.WaitOne(TimeSpan.FromSeconds(espera + jitter.Next(0, 15)));
            }
        }

        /// <summary>O servidor chama de volta: fica esperando uma mudança publicada.</summary>
        private void LacoAguardar()
        {
            var jitter = new Random();
            int mudancasSeguidas = 0;
            Thread.Sleep(8000);
            while (!parar)
            {
                try
                {
                    string servidor = Reg.Ler("Servidor");
                    string token = Reg.Ler("Token");
                    if (string.IsNullOrEmpty(servidor) || string.IsNullOrEmpty(token)) { Thread.Sleep(30000); continue; }
                    int status;
                    var b = new Dictionary<string, object> { { "versao", Configuracao.Atual().Versao } };
                    // The server holds this request open, which is why the timeout is 75 s, much
                    // longer than the 20 s used for a normal signal.
                    var r = Servidor.Post(servidor, Reg.Ler("Pin"), "/agente/v1/aguardar", b, token, 75000, out status);
                    if (status == 200 && Json.Bool(r, "mudou", false))
                    {
                        // Anti-rajada: se mudaram do painel em cascata, sinaliza no máximo
                        // 3 vezes seguidas e faz uma pausa. Sempre confirma pelo próprio
                        // sinal se vale aplicar (aplicar igual nunca reinicia nada).
                        if (++mudancasSeguidas > 3) { mudancasSeguidas = 0; Thread.Sleep(60000); continue; }
                        // A random 0–4 s delay comes before waking the signal loop, then a 3 s gap
                        // follows before polling again.
                        Thread.Sleep(jitter.Next(0, 4000));
                        sinalizar.Set();
                        Thread.Sleep(3000);
                    }
                    else if (status == 200)
                        mudancasSeguidas = 0;
                    else
                        Thread.Sleep(status == 404 ? 600000 : 30000);   // sem token: fica quieto, registro assume
                }
                catch { Thread.Sleep(30000); }
            }
        }

        // ---- Windows ----

        class Sessao { public int Id; public int Estado; public string Usuario; }

        private static List<Sessao> Sessoes()
        {
            var lista = new List<Sessao>();
            IntPtr info;
            int count;
            // If enumeration fails, an empty list is returned. Callers then see no sessions, and
            // Verificar kills no overlay because of it, since it kills only when a session is
            // active with a different user.
            if (!Nativo.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out info, out count))
                return lista;
            try
            {
                int tam = Marshal.SizeOf(typeof(Nativo.WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // The offset is computed in 64 bits, so the i·size step works for both 32- and
                    // 64-bit pointers.
                    var s = (Nativo.WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(info.ToInt64() + (long)i * tam), typeof(Nativo.WTS_SESSION_INFO));
                    if (s.SessionID == 0) continue;                       // a Session 0 é a do serviço
                    // Desconectada também entra: o overlay fica e, se a política quiser, a sessão é encerrada.
                    if (s.State != WTSActive && s.State != WTSDisconnected) continue;
                    lista.Add(new Sessao { Id = s.SessionID, Estado = s.State, Usuario = Usuario(s.SessionID) });
                }
            }
            finally { Nativo.WTSFreeMemory(info); }
            return lista;
        }

        private static string Usuario(int sessao)
        {
            IntPtr p;
            int bytes;
            if (!Nativo.WTSQuerySessionInformation(IntPtr.Zero, sessao, WTSUserName, out p, out bytes))
                return null;
            try { return Marshal.PtrToStringUni(p); }
            finally { Nativo.WTSFreeMemory(p); }
        }

        /// <summary>
        /// Sobe o mesmo TieMark.exe, mas na sessão do usuário, com token restrito.
        /// </summary>
        private static Filho Abrir(int sessao, string usuario)
        {
            IntPtr primario = IntPtr.Zero, duplicado = IntPtr.Zero, restrito = IntPtr.Zero;
            try
            {
                IntPtr proc = Nativo.GetCurrentProcess();
                // This is the service's own token, not the user's. The overlay runs under the
                // service account, restricted and moved into the user's session.
                if (!Nativo.OpenProcessToken(proc, 0xF01FF /*TOKEN_ALL_ACCESS*/, out primario))
                { Log.Gravar("OpenProcessToken falhou " + Marshal.GetLastWin32Error()); return null; }
                if (!Nativo.DuplicateTokenEx(primario, 0x02000000 /*MAXIMUM_ALLOWED*/, IntPtr.Zero, 2 /*Impersonation*/, 1 /*Primary*/, out duplicado))
                { Log.Gravar("DuplicateTokenEx falhou " + Marshal.GetLastWin32Error()); return null; }

                IntPtr token = duplicado;
                // Restrito, com DISABLE_MAX_PRIVILEGE — processo do usuário sem privilégios.
                if (Nativo.CreateRestrictedToken(duplicado, 1 /*DISABLE_MAX_PRIVILEGE*/,
                        0, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out restrito))
                    token = restrito;
                else
                    Log.Gravar("CreateRestrictedToken falhou " + Marshal.GetLastWin32Error() + "; usando token normal");
                // Coloca o token na sessão do usuário.
                int idSessao = sessao;
                // Changing TokenSessionId requires the TCB privilege, which the service process
                // has. If this fails, nothing is started.
                if (!Nativo.SetTokenInformation(token, 12 /*TokenSessionId*/, ref idSessao, 4))
                { Log.Gravar("SetTokenInformation falhou " + Marshal.GetLastWin32Error()); return null; }

                string exe = Programa.Exe;
                // Quotes are stripped from the user name so it cannot end the quoted argument
                // early.
                var linha = new StringBuilder("\"" + exe + "\" /overlay \"" + usuario.Replace("\"", "") + "\"");
                // winsta0\default is the interactive desktop of the target session. Without it,
                // the window would not appear to the user.
                var si = new Nativo.STARTUPINFO { cb = Marshal.SizeOf(typeof(Nativo.STARTUPINFO)), lpDesktop = @"winsta0\default" };
                Nativo.PROCESS_INFORMATION pi;
                if (!Nativo.CreateProcessAsUser(token, exe, linha, IntPtr.Zero, IntPtr.Zero, false,
                        0x08000000 /*CREATE_NO_WINDOW*/, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi))
                { Log.Gravar("CreateProcessAsUser falhou na sessão " + sessao + ": " + Marshal.GetLastWin32Error()); return null; }
                // Only the process handle is kept. It is closed later in Verificar or Encerrar.
                Nativo.CloseHandle(pi.hThread);
                return new Filho { Processo = pi.hProcess, Pid = pi.dwProcessId, Usuario = usuario };
            }
            finally
            {
                // The token handles are closed on every path. The created process does not depend
                // on these handles staying open.
                if (restrito != IntPtr.Zero) Nativo.CloseHandle(restrito);
                if (duplicado != IntPtr.Zero) Nativo.CloseHandle(duplicado);
                if (primario != IntPtr.Zero) Nativo.CloseHandle(primario);
            }
        }
    }
}
