/*
 * Runs as a Windows service, or in-process with "-console", and polls for SMS work on a timer:
 * each tick calls OPUSSMSSender.ProcessSMS, with the interval read from settings in minutes. It
 * also hosts a named-pipe WCF settings service whose address contains the process id. Pause,
 * continue, start and stop flip the shared volatile _polling flag. The Elapsed handler reads that
 * flag to decide whether to re-arm the timer, so a pause or stop during a run takes effect when
 * the run ends. Custom commands 128 and 130 reload the interval or trigger a manual send.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using SyteTra.Settings;
using RALLAVIK.SMSServiceClient.ServiceContracts;

namespace RALLAVIK.SMSService
{
    public class OPUSSMSService : ServiceBase
    {
        private EventLog eventLog1;
        private System.Timers.Timer timer1;
        private System.ComponentModel.Container components = null;

        private GeneralFunctions _generalFunctions = new GeneralFunctions();
        // Whether the timer is to poll: set by start and continue, cleared by pause and stop.
        private volatile bool _polling;

        public GeneralFunctions General { get { return _generalFunctions; } }
        
        /// <summary>
        /// Stays null when the host failed to open or was closed, which is why OnStop checks it
        /// before closing.
        /// </summary>
        public static ServiceHost SettingsHost;
        
        public OPUSSMSService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Without "-console" the service is handed to the Service Control Manager, which then
        /// calls OnStart and the other overrides.
        /// </summary>
        static void Main(string[] args)
        {
            // Check if we should run in console mode
            if (args.Any(a => a == "-console"))
            {
                RunAsConsole(args);
            }
            else
            {
                ServiceBase.Run(new OPUSSMSService() { });
            }
        }

        static void RunAsConsole(string[] args)
        {
            Console.WriteLine("OPUSSMSService running in console mode. Press Ctrl+C to stop.");
            
            var service = new OPUSSMSService();
            var stopEvent = new ManualResetEvent(false);
            
            // Setting e.Cancel keeps the process from terminating at once, so OnStop can run
            // before stopEvent releases the main thread.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                Console.WriteLine("Stopping service...");
                service.OnStop();
                stopEvent.Set();
            };
            
            // The full argument list is passed on, so "-debug" also works in console mode.
            service.OnStart(args);
            
            Console.WriteLine("Service started. Press Ctrl+C to stop.");
            
            stopEvent.WaitOne();
            
            Console.WriteLine("Service stopped.");
        }

        /// <summary>
        /// Registered only in debug mode; it logs every first-chance exception, including ones that
        /// are later caught.
        /// </summary>
        static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            GeneralFunctions.DebugLogToFile(string.Format("{0} First chance exception caught in SMS service: {1}", new GeneralFunctions().GetLocalNow(), e.Exception.ToString()));
        }

        /// <summary>
        /// The 10000 ms interval set here is replaced by the configured value in OnStart.
        /// CanPauseAndContinue is what makes the SCM deliver OnPause and OnContinue.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new EventLog();
            this.timer1 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            this.eventLog1.Log = "Application";
            this.timer1.Enabled = true;
            this.timer1.Interval = 10000D;
            this.timer1.Elapsed += new ElapsedEventHandler(this.timer1_Elapsed);
            this.CanPauseAndContinue = true;
            this.ServiceName = "OPUSSMSService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                // The flag is cleared before stopping the timer, so a tick already running leaves
                // the timer disabled when it finishes.
                _polling = false;
                timer1.Stop();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }

        }

        protected override void OnContinue()
        {
            try
            {
                base.OnContinue();
                _polling = true;
                timer1.Start();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }

        }

        protected override void OnStart(string[] args)
        {
            try
            {
                base.OnStart(args);
                // Settings must load before the interval is read, since the polling interval comes
                // from the config object, and before the debug log, whose time stamps read it too.
                SettingsHandler.Initialize();
                // The inner try means a failure while enabling debug logging is swallowed and
                // startup carries on.
                try
                {
                    if (args.Length > 0)
                    {
                        if (args.Any(a => a == "-debug"))
                        {
                            GeneralFunctions.EnableDebugLog();
                            GeneralFunctions.DebugLogToFile(string.Format("{0} Enabling verbose logging", General.GetLocalNow()));
                            AppDomain.CurrentDomain.FirstChanceException += new EventHandler<FirstChanceExceptionEventArgs>(CurrentDomain_FirstChanceException);
                        }
                    }
                }
                catch (Exception) { }
                _polling = true;
                timer1.Start();
                // Setting Interval on a running System.Timers.Timer restarts its countdown, so the
                // first send comes one configured interval after start.
                timer1.Interval = GetPollingInterval();
                // Started last: if the host fails, the error is logged but polling stays active.
                StartUpSettingsService();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        private void StartUpSettingsService()
        {
            try
            {
                String baseAddress = Process.GetCurrentProcess().Id.ToString();
                SettingsHost = new ServiceHost(typeof(SmsSettingsService), new Uri("net.pipe://localhost/" + baseAddress));
                SettingsHost.AddServiceEndpoint(typeof(ISmsSettingsService), new NetNamedPipeBinding(), "SmsSettingsPipe");
                SettingsHost.Open();
            }
            catch (Exception ex)
            {
                HandleError(ex);
                // Cleared so OnStop skips Close on a host that never opened.
                SettingsHost = null;
            }
        }

        protected override void OnStop()
        {
            try
            {
                base.OnStop();
                _polling = false;
                if(SettingsHost != null)
                    SettingsHost.Close();
                SettingsHost = null;
                // Settings are persisted on every stop, after the settings host is closed.
                SettingsHandler.SaveSettings();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        protected override void OnCustomCommand(int command)
        {
            try
            {
                // Command values other than 128 and 130 are ignored.
                base.OnCustomCommand(command);
                
                if (command == 128) //Interval changed command
                {
                    timer1.Interval = GetPollingInterval();
                }
                else if (command == 130) //Custom command for manual SMS send
                {
                    OPUSSMSSender.ProcessSMSManual();
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        private void timer1_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // The timer is disabled while sending so a slow run never overlaps the next tick,
                // and re-enabled in both paths unless the service was paused or stopped meanwhile.
                timer1.Enabled = false;
                // The interval is re-read on every tick, so a settings change applies from the
                // next tick even without command 128.
                timer1.Interval = GetPollingInterval();
                OPUSSMSSender.ProcessSMS();
                timer1.Enabled = _polling;
            }
            catch (Exception ex)
            {
                // Re-arms after a failed run as well, so one exception does not end polling.
                timer1.Enabled = _polling;
                HandleError(ex);
            }

        }
        
        private int GetPollingInterval()
        {
            // Converts minutes to milliseconds: 5 gives 5 × 1000 × 60 = 300000. The product uses
            // int arithmetic, so it fits only up to 35791 minutes.
            return (SettingsHandler.ConfigObject.PollingInterval * 1000 * 60);
        }

        /// <summary>
        /// Writes to the event log under the "OPUSSMSService" source. Every caller uses the
        /// default, so the stack trace is always included. The outer catch keeps a logging failure
        /// from escaping into the service callbacks.
        /// </summary>
        private void HandleError(Exception ex, Boolean includeStackTrace = true)
        {
            try
            {
                string error;
                if (includeStackTrace)
                {
                    error = String.Format("{0}\nStacktrace: {1}", ex.Message, ex.StackTrace);
                } else {
                    error = ex.Message;
                }
                using (EventLog el = new EventLog())
                {
                    el.Source = "OPUSSMSService";
                    el.WriteEntry(error, EventLogEntryType.Error);
                }
            }
            catch
            {
                //Do nothing. if this fails there is nothing left for us to try anything
            }
        }
    }
}
