// Stand-in for the Windows service control manager (SCM). It hosts one service exe as the SCM
// does: in a process of its own it runs the exe's Main, takes the services that ServiceBase.Run
// hands over (as Debian's mono-service does) and calls OnStart, OnStop, OnPause, OnContinue and
// OnCustomCommand. The service process starts from a copy of this host beside the service exe,
// with the service's own .config, so that the service runs in its default AppDomain with its
// configuration. It keeps the status and the start mode (in a small file; Automatic starts the
// service with the host) and answers, one request a connection on a loopback port:
//   LIST                          name, "path", process id, WMI start mode, status, can pause
//   STATUS|START|STOP|PAUSE|CONTINUE name
//   COMMAND name n                custom command
//   SETSTARTMODE name n           2 Automatic, 3 Manual, 4 Disabled (ChangeServiceConfig)
//   CALL address operation arg    a settings-contract call for the service whose settings host
//                                 is open at that net.pipe address
// Fields are tab-separated; the answer's first line is OK or ERR, then a message or the rows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn.WindowsHost
{
    public class ScmHost
    {
        private readonly string _name, _exe, _modeFile;
        private readonly object _lock = new object();
        private string _status = "Stopped";
        private Process _child;
        private int _nextId;
        private readonly Dictionary<int, string> _answers = new Dictionary<int, string>();
        private readonly TcpListener _listener;

        public ScmHost(int port, string exe, string name, string modeFile)
        {
            _exe = Path.GetFullPath(exe);
            _name = name ?? Path.GetFileNameWithoutExtension(_exe);
            _modeFile = modeFile ?? Path.Combine(Path.GetDirectoryName(_exe), _name + ".startmode");
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            if (args.Length > 1 && args[0] == "--run-service")
            {
                ServiceProcess.Run(args[1], args.Length > 2 ? args[2].Split(' ') : new string[0]);
                return;
            }
            int port = 7135;
            string exe = null, name = null, mode = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--service": exe = args[i + 1]; break;
                    case "--name": name = args[i + 1]; break;
                    case "--startmode-file": mode = args[i + 1]; break;
                }
            }
            if (exe == null)
            {
                Console.Error.WriteLine("Usage: ScmHost.exe --service PATH/OPUSSMSService.exe [--port 7135] [--name NAME] [--startmode-file FILE]");
                return;
            }
            var host = new ScmHost(port, exe, name, mode);
            host.Serve();
        }

        private string StartMode
        {
            get { return File.Exists(_modeFile) ? File.ReadAllText(_modeFile).Trim() : "Manual"; }
            set { File.WriteAllText(_modeFile, value); }
        }

        public void Serve()
        {
            _listener.Start();
            Console.WriteLine("SCM stand-in on 127.0.0.1:{0}: service {1} ({2}), start mode {3}", ((IPEndPoint)_listener.LocalEndpoint).Port, _name, _exe, StartMode);
            if (StartMode == "Automatic") Answer("START\t" + _name);
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() =>
                {
                    using (client)
                    using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    using (var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)))
                    {
                        string answer;
                        try { answer = Answer(reader.ReadLine() ?? ""); }
                        catch (Exception e) { answer = "ERR\t" + e.Message; }
                        writer.Write(answer + "\n");
                    }
                }) { IsBackground = true }.Start();
            }
        }

        private string Answer(string request)
        {
            string[] f = request.Split('\t');
            if (f[0] == "LIST")
            {
                lock (_lock)
                {
                    string wmiMode = StartMode == "Automatic" ? "Auto" : StartMode;
                    return string.Format("OK\n{0}\t\"{1}\"\t{2}\t{3}\t{4}\tTrue", _name, _exe, _child == null ? 0 : _child.Id, wmiMode, _status);
                }
            }
            if (f[0] == "CALL") return Call(f[1], f[2], f.Length > 3 ? f[3] : "");
            if (f.Length < 2 || !string.Equals(f[1], _name, StringComparison.OrdinalIgnoreCase))
                return "ERR\tService " + (f.Length > 1 ? f[1] : "") + " was not found on computer '.'.";
            lock (_lock)
            {
                switch (f[0])
                {
                    case "STATUS": return "OK\t" + _status;
                    case "SETSTARTMODE":
                        StartMode = f[2] == "2" ? "Automatic" : f[2] == "4" ? "Disabled" : "Manual";
                        return "OK";
                    case "START":
                        if (StartMode == "Disabled") return "ERR\tCannot start service " + _name + ": the service is disabled.";
                        if (_status != "Stopped") return "ERR\tAn instance of the service is already running.";
                        _status = "StartPending";
                        Later(() => StartChild(f.Length > 2 ? f[2] : ""));
                        return "OK";
                    case "STOP":
                        if (_status == "Stopped") return "ERR\tThe service has not been started.";
                        _status = "StopPending";
                        Later(StopChild);
                        return "OK";
                    case "PAUSE":
                        if (_status != "Running") return "ERR\tThe service cannot accept control messages at this time.";
                        _status = "PausePending";
                        Later(() => Control("PAUSE", "Paused"));
                        return "OK";
                    case "CONTINUE":
                        if (_status != "Paused") return "ERR\tThe service cannot accept control messages at this time.";
                        _status = "ContinuePending";
                        Later(() => Control("CONTINUE", "Running"));
                        return "OK";
                    case "COMMAND":
                        if (_status != "Running") return "ERR\tThe service cannot accept control messages at this time.";
                        Send("COMMAND\t" + int.Parse(f[2]));
                        return "OK";
                    default:
                        return "ERR\tUnknown request " + f[0];
                }
            }
        }

        private static void Later(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        /// <summary>Starts the service process from a copy of this host beside the service exe.</summary>
        private void StartChild(string args)
        {
            string dir = Path.GetDirectoryName(_exe);
            string hostCopy = Path.Combine(dir, _name + ".scmhost.exe");
            File.Copy(typeof(ScmHost).Assembly.Location, hostCopy, true);
            if (File.Exists(_exe + ".config")) File.Copy(_exe + ".config", hostCopy + ".config", true);
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" --run-service \"{1}\" \"{2}\"", hostCopy, _exe, args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = dir
            };
            Process child = Process.Start(info);
            child.OutputDataReceived += (s, e) => Read(e.Data);
            child.BeginOutputReadLine();
            lock (_lock) _child = child;
            string started = Wait(0, 60000);
            lock (_lock)
            {
                _status = started == "STARTED" ? "Running" : "Stopped";
                if (_status == "Stopped") { Kill(child); _child = null; }
            }
        }

        private void StopChild()
        {
            Process child;
            lock (_lock) child = _child;
            Send("STOP");
            if (child != null && !child.WaitForExit(60000)) Kill(child);
            lock (_lock) { _child = null; _status = "Stopped"; }
        }

        private void Control(string request, string done)
        {
            int id = Send(request);
            string answer = Wait(id, 60000);
            lock (_lock) if (answer != null) _status = done;
        }

        private static void Kill(Process p)
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
        }

        /// <summary>Hands a settings-contract call to the service process whose pipe address it is.</summary>
        private string Call(string address, string operation, string argument)
        {
            lock (_lock)
            {
                if (_child == null || !address.Contains("/" + _child.Id + "/"))
                    return "ERR\tThere was no endpoint listening at " + address + " that could accept the message.";
            }
            int id = Send(string.Join("\t", "CALL", address, operation, argument));
            return Wait(id, 60000) ?? "ERR\tThe service did not answer.";
        }

        private int Send(string request)
        {
            lock (_lock)
            {
                if (_child == null) return -1;
                int id = ++_nextId;
                _child.StandardInput.WriteLine(id + "\t" + request);
                _child.StandardInput.Flush();
                return id;
            }
        }

        /// <summary>Lines "SCM:id answer" from the service process; its other output is passed on.</summary>
        private void Read(string line)
        {
            if (line == null) return;
            if (!line.StartsWith("SCM:")) { Console.WriteLine(line); return; }
            int tab = line.IndexOf('\t');
            lock (_answers)
            {
                _answers[int.Parse(line.Substring(4, tab - 4))] = line.Substring(tab + 1);
                Monitor.PulseAll(_answers);
            }
        }

        private string Wait(int id, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (_answers)
            {
                string answer;
                while (!_answers.TryGetValue(id, out answer))
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_answers, left)) return null;
                }
                _answers.Remove(id);
                return answer;
            }
        }
    }
}
