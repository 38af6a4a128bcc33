// Substituto, fora do Windows, do gerenciador de serviços (System.ServiceProcess): cada serviço é a
// pasta $TIEMARK_WINDOWS/servicos/NOME, com "config" (do sc.exe), "estado" ("Running PID") e
// "controles" (os pedidos, um por linha: "comando N", "sessao MOTIVO ID", "parar", "desligar").
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    internal static class Servicos
    {
        public static string Pasta(string nome)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("TIEMARK_WINDOWS") ?? "/tmp/tiemark-windows", "servicos", nome);
        }

        public static void Gravar(string nome, string estado)
        {
            string d = Pasta(nome), f = Path.Combine(d, "estado");
            if (!Directory.Exists(d)) return;
            // Grava ao lado e troca pelo nome: quem lê vê o estado velho ou o novo, nunca um arquivo vazio.
            File.WriteAllText(f + ".novo", estado + " " + Process.GetCurrentProcess().Id + "\n");
            File.Replace(f + ".novo", f, null);
        }

        // Running ou StartPending de um processo que já não existe é Stopped (o serviço caiu).
        public static ServiceControllerStatus Ler(string nome)
        {
            string f = Path.Combine(Pasta(nome), "estado");
            string[] p = File.Exists(f) ? File.ReadAllText(f).Trim().Split(' ') : new[] { "Stopped" };
            var s = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), p[0]);
            return s != ServiceControllerStatus.Stopped && (p.Length < 2 || !Directory.Exists("/proc/" + p[1])) ? ServiceControllerStatus.Stopped : s;
        }

        public static void Pedir(string nome, string pedido)
        {
            File.AppendAllText(Path.Combine(Pasta(nome), "controles"), pedido + "\n");
        }

        public static string[] Retirar(string nome)
        {
            string f = Path.Combine(Pasta(nome), "controles"), lendo = f + ".lendo";
            if (!File.Exists(f)) return new string[0];
            File.Delete(lendo);
            File.Move(f, lendo);
            var r = File.ReadAllLines(lendo);
            File.Delete(lendo);
            return r;
        }
    }

    public class ServiceController : IDisposable
    {
        private ServiceControllerStatus status;

        /// <summary>
        /// A service with no folder reads as Stopped here, whereas the real ServiceController
        /// throws InvalidOperationException when Status is read for an unknown service.
        /// </summary>
        public ServiceController(string nome) { ServiceName = nome; Refresh(); }

        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get { return status; } }

        public static ServiceController[] GetServices()
        {
            var l = new List<ServiceController>();
            string d = Path.GetDirectoryName(Servicos.Pasta("x"));
            if (Directory.Exists(d))
                foreach (string s in Directory.GetDirectories(d)) l.Add(new ServiceController(Path.GetFileName(s)));
            return l.ToArray();
        }

        public void Refresh() { status = Servicos.Ler(ServiceName); }

        // O sc.exe sobe o binPath destacado, sem console, com a saída no log do serviço.
        public void Start()
        {
            using (var p = Process.Start(new ProcessStartInfo("sc.exe", "start " + ServiceName) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(saida.Trim());
            }
        }

        public void WaitForStatus(ServiceControllerStatus desejado, TimeSpan limite)
        {
            for (var fim = DateTime.Now + limite; ; Thread.Sleep(250))
            {
                Refresh();
                if (status == desejado) return;
                if (DateTime.Now > fim) throw new System.ServiceProcess.TimeoutException("o serviço não chegou a " + desejado);
            }
        }

        public void ExecuteCommand(int comando)
        {
            Refresh();
            if (status != ServiceControllerStatus.Running) throw new InvalidOperationException("o serviço " + ServiceName + " não está rodando");
            Servicos.Pedir(ServiceName, "comando " + comando);
        }

        public void Dispose() { }
    }

    public struct SessionChangeDescription
    {
        public SessionChangeDescription(SessionChangeReason motivo, int sessao) { Reason = motivo; SessionId = sessao; }
        public SessionChangeReason Reason { get; private set; }
        public int SessionId { get; private set; }
    }

    public class ServiceBase
    {
        private volatile bool parado;

        public string ServiceName { get; set; }
        public bool CanStop { get; set; }
        public bool CanShutdown { get; set; }
        public bool CanHandleSessionChangeEvent { get; set; }
        /// <summary>
        /// AutoLog is stored but never read, unlike ServiceBase, where true writes start and stop
        /// entries to the Application event log.
        /// </summary>
        public bool AutoLog { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnShutdown() { }
        protected virtual void OnCustomCommand(int comando) { }
        protected virtual void OnSessionChange(SessionChangeDescription d) { }

        public void Stop() { OnStop(); parado = true; }

        // OnStart, Running, e os pedidos que chegarem até o Stop (ou o desligamento); depois Stopped.
        public static void Run(ServiceBase s)
        {
            Servicos.Gravar(s.ServiceName, "StartPending");
            // An exception from OnStart propagates out of Run here and leaves the state file at
            // StartPending, whereas the real ServiceBase catches it and reports the service as
            // stopped.
            s.OnStart(new string[0]);
            Servicos.Gravar(s.ServiceName, "Running");
            while (!s.parado)
            {
                foreach (string pedido in Servicos.Retirar(s.ServiceName))
                {
                    string[] p = pedido.Split(' ');
                    if (p[0] == "comando") s.OnCustomCommand(int.Parse(p[1]));
                    else if (p[0] == "sessao" && s.CanHandleSessionChangeEvent)
                        s.OnSessionChange(new SessionChangeDescription((SessionChangeReason)int.Parse(p[1]), int.Parse(p[2])));
                    else if (p[0] == "desligar" && s.CanShutdown) { s.OnShutdown(); s.parado = true; }
                    else if (p[0] == "parar")
                    {
                        if (s.CanStop) s.Stop();
                        else Console.WriteLine("pedido de parada recusado: o serviço não aceita parar (CanStop = false)");
                    }
                }
                Thread.Sleep(200);
            }
            Servicos.Gravar(s.ServiceName, "Stopped");
        }
    }
}
