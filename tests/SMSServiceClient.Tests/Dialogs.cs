using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SMSServiceClient.Tests
{
    /// <summary>
    /// Answers the message boxes the client shows while a test runs: records each one's text and
    /// closes it, as a person pressing OK would (Mono's message box form keeps its text in msgbox_text).
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly List<string> _texts = new List<string>();
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        private readonly Thread _thread;
        private volatile bool _stop;

        public Dialogs()
        {
            _thread = new Thread(() =>
            {
                while (!_stop)
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.GetType().Name != "MessageBoxForm" || !form.IsHandleCreated || !_seen.Add(form)) continue;
                        lock (_texts) _texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.BeginInvoke(new Action(form.Close));
                    }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public string[] Texts
        {
            get { lock (_texts) return _texts.ToArray(); }
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
        }
    }
}
