// Stand-in for the Windows service control manager: the service process. It runs the service exe's
// Main, takes the services that ServiceBase.Run hands over (Mono's ServiceBase.Run calls its
// RunService hook, which mono-service sets as well) and carries out the host's requests, read as
// "id<TAB>request" lines, answering "SCM:id<TAB>answer".
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace StandIn.WindowsHost
{
    public static class ServiceProcess
    {
        private static string[] _args;
        private static readonly object Output = new object();

        public static void Run(string exe, string[] args)
        {
            _args = args.Where(a => a.Length > 0).ToArray();
            Assembly service = Assembly.LoadFrom(exe);
            FieldInfo hook = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
            hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, typeof(ServiceProcess).GetMethod("Host", BindingFlags.NonPublic | BindingFlags.Static)));
            service.EntryPoint.Invoke(null, new object[] { _args });
            Environment.Exit(0);
        }

        private static void Say(string id, string answer)
        {
            lock (Output) Console.WriteLine("SCM:" + id + "\t" + answer);
        }

        private static object Invoke(ServiceBase service, string method, params object[] args)
        {
            return typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        /// <summary>What ServiceBase.Run hands over: the service runs until the host stops it.</summary>
        private static void Host(ServiceBase[] services)
        {
            ServiceBase service = services[0];
            Invoke(service, "OnStart", new object[] { _args });
            Say("0", "STARTED");
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] f = line.Split('\t');
                switch (f[1])
                {
                    case "STOP":
                        Invoke(service, "OnStop");
                        Say(f[0], "OK");
                        return;
                    case "PAUSE": Invoke(service, "OnPause"); Say(f[0], "OK"); break;
                    case "CONTINUE": Invoke(service, "OnContinue"); Say(f[0], "OK"); break;
                    case "COMMAND":
                        new Thread(() => Invoke(service, "OnCustomCommand", int.Parse(f[2]))) { IsBackground = true }.Start();
                        break;
                    case "CALL":
                        new Thread(() => Say(f[0], Call(service, f[2], f[3], f.Length > 4 ? f[4] : ""))) { IsBackground = true }.Start();
                        break;
                }
            }
            Invoke(service, "OnStop");
        }

        /// <summary>
        /// A settings-contract call, handed to the service's own implementation only while its
        /// settings host (the public static ServiceHost field) is open at that address. Strings
        /// travel as base64 of UTF-8.
        /// </summary>
        private static string Call(ServiceBase service, string address, string operation, string argument)
        {
            try
            {
                var host = service.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Select(f => f.GetValue(null)).OfType<ServiceHost>().FirstOrDefault();
                ServiceEndpoint endpoint = host == null || host.State != CommunicationState.Opened ? null
                    : host.Description.Endpoints.FirstOrDefault(e => e.Address.Uri.ToString() == address);
                if (endpoint == null) return "ERR\tThere was no endpoint listening at " + address + " that could accept the message.";
                MethodInfo method = endpoint.Contract.ContractType.GetMethod(operation);
                object[] args = method.GetParameters().Length == 0 ? new object[0]
                    : new object[] { Encoding.UTF8.GetString(System.Convert.FromBase64String(argument)) };
                object result = method.Invoke(Activator.CreateInstance(host.Description.ServiceType), args);
                return "OK\t" + (result is string ? System.Convert.ToBase64String(Encoding.UTF8.GetBytes((string)result)) : Convert.ToString(result));
            }
            catch (Exception e)
            {
                return "ERR\t" + (e.InnerException ?? e).Message;
            }
        }
    }
}
