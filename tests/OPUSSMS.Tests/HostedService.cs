using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra.Settings;

namespace OPUSSMS.Tests
{
    /// <summary>
    /// OPUSSMSService driven in the test process as a service host drives it, with its settings
    /// file written first.
    /// </summary>
    public sealed class HostedService : RALLAVIK.SMSService.OPUSSMSService, IDisposable
    {
        public HostedService(SmsServiceConfiguration settings)
        {
            SettingsHandler.ConfigObject = settings;
            SettingsHandler.SaveSettings();
            OnStart(new string[0]);
        }

        public System.Timers.Timer Timer
        {
            get { return (System.Timers.Timer)typeof(RALLAVIK.SMSService.OPUSSMSService).GetField("timer1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
        }

        public void Command(int command) { OnCustomCommand(command); }
        public void PauseService() { OnPause(); }
        public void ContinueService() { OnContinue(); }

        /// <summary>Lets the timer elapse now and waits for its pass to end.</summary>
        public void Tick()
        {
            double interval = SettingsHandler.ConfigObject.PollingInterval * 60000.0;
            Timer.Interval = 20;
            for (int i = 0; i < 600 && Timer.Interval != interval; i++) Thread.Sleep(20);
            for (int i = 0; i < 3000 && !Timer.Enabled; i++) Thread.Sleep(20);
            lock (OPUSSMSSender.LockObject) { }
        }

        public new void Dispose()
        {
            OnStop();
            Timer.Stop();
            base.Dispose();
        }

        /// <summary>The event ids the SyteTra and OPUSSMSService sources wrote since a point in time.</summary>
        public static long[] EventIds(DateTime since)
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>()
                .Where(e => e.TimeWritten >= since.AddSeconds(-1) && (e.Source == "SyteTra" || e.Source == "OPUSSMSService"))
                .Select(e => e.InstanceId).ToArray();
        }
    }
}
