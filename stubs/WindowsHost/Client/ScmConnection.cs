// Stand-in for what Windows gives the client (stubs/WindowsHost): one request to the SCM stand-in
// (ScmHost) on 127.0.0.1, port SCM_STANDIN_PORT or 7135.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace StandIn.WindowsHost
{
    internal static class ScmConnection
    {
        public static int Port
        {
            get
            {
                int port;
                return int.TryParse(Environment.GetEnvironmentVariable("SCM_STANDIN_PORT"), out port) ? port : 7135;
            }
        }

        /// <summary>Sends one tab-separated request; returns the answer's lines after OK, or throws ERR's message.</summary>
        public static string[] Request(params object[] fields)
        {
            string answer;
            using (var client = new TcpClient("127.0.0.1", Port))
            using (var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)))
            using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            {
                writer.Write(string.Join("\t", fields) + "\n");
                writer.Flush();
                answer = reader.ReadToEnd().TrimEnd('\n');
            }
            string[] lines = answer.Split('\n');
            string[] first = lines[0].Split(new[] { '\t' }, 2);
            if (first[0] != "OK") throw new InvalidOperationException(first.Length > 1 ? first[1] : answer);
            if (first.Length > 1) return new[] { first[1] };
            var rows = new string[lines.Length - 1];
            Array.Copy(lines, 1, rows, 0, rows.Length);
            return rows;
        }
    }
}
