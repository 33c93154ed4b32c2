using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;

namespace ActiveDirectory.WindowsService
{
    /// <summary>
    /// Called by a service manager external to our [us] to start us.
    /// </summary>
    public class Scheduler : ServiceBase
    {
        #region declarations

        /// <summary>
        /// AutoReset is false below, so each pass restarts this timer itself, measuring the
        /// interval from the end of one pass rather than from its start.
        /// </summary>
        private Timer _mainTimer;
        /// <summary>
        /// Static flag shared by every Scheduler instance; it is set and read without a lock.
        /// </summary>
        private static bool _isRunning;
        private static int _intervalMinutes;

        #endregion

        /// <summary>
        /// Generated class constructor
        /// </summary>
        public Scheduler()
        {
            InitializeComponent();
        }

        #region main routines

        /// <summary>
        /// Provisioning Service business logic processor startup trigger
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                #region Current directory management

                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var curDir = Environment.CurrentDirectory;

                // Inelegant way to handle the environment variable
                if (string.Compare(curDir, exePath, StringComparison.OrdinalIgnoreCase) != 0)
                    if (exePath != null)
                    {
                        // Relative paths used later resolve against the executable folder, not the
                        // folder the service manager started the process in.
                        Environment.CurrentDirectory = exePath;
                        // Gets written to the ESS Event Log
                        using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                            systemLog.WriteEntry("Changing Current Directory from '" + curDir + "' to '" + exePath + "'",
                                EventLogEntryType.Information);
                    }

                #endregion

                // Default of ten minutes expressed in milliseconds (10 × 60000 = 600000), kept
                // when the setting is missing or not an integer.
                var intervalMilliseconds = 600000.0;
                _intervalMinutes = 10;

                var interval = System.Configuration.ConfigurationManager.AppSettings["Interval"];
                // A failed parse sets _intervalMinutes to zero, so the else branch has to restore
                // ten.
                if (int.TryParse(interval, out _intervalMinutes))
                {
                    // Values below one minute or of a full day (1440) and more fall back to ten;
                    // 1439 is the largest value accepted.
                    if (_intervalMinutes < 1 || _intervalMinutes >= 1440)
                        _intervalMinutes = 10;

                    // Integer multiplication stays well inside int range, since 1439 × 60000 =
                    // 86340000.
                    intervalMilliseconds = _intervalMinutes * 60000;
                }
                else
                    _intervalMinutes = 10;

                // Create a main timer for the provisioning engine and fire it 
                // every [_intervalMinutes] for a single pass
                _mainTimer = new Timer();
                _mainTimer.Interval = intervalMilliseconds;
                _mainTimer.Elapsed += MainTimerElapsed;
                // One pass per firing; MainTimerElapsed calls Start again in its finally block.
                _mainTimer.AutoReset = false;
                _mainTimer.Start();
            }
            catch (Exception ex)
            {
                // Gets written to the ESS Event Log
                using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                    systemLog.WriteEntry("Failure during ActiveDirectory.WindowsService.OnStart " + ex.Message,
                        EventLogEntryType.Error);
                // The service manager then reports the start as failed.
                throw;
            }
        }

        /// <summary>
        /// Provisioning Service business logic processor stop trigger
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // If OnStart failed before the timer was created, this dereferences null and the
                // catch only logs it.
                _mainTimer.Stop();
                _mainTimer.Dispose();
                _mainTimer = null;
            }
            catch (Exception ex)
            {
                // Gets written to the ESS Event Log
                using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                    systemLog.WriteEntry("Failure during ActiveDirectory.WindowsService.OnStop() " + ex.Message,
                        EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Service timer interval elapsed; execute the main provisioning engine
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Guards against overlapping passes; with AutoReset off the timer does not fire
                // again until the finally block restarts it.
                if (_isRunning == false)
                {
                    _isRunning = true;

                    // Gets written to the ESS Event Log
                    using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                        systemLog.WriteEntry("Starting Engine", EventLogEntryType.Information);

                    // execute the provisioning engine
                    using (var engine = new Core.Engine())
                        engine.Run();

                    // Also cleared in the catch and finally blocks, so a failing engine pass never
                    // leaves the flag stuck.
                    _isRunning = false;
                }
                else
                {
                    // Gets written to the ESS Event Log
                    using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                        systemLog.WriteEntry("Engine is Busy", EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                // Gets written to the ESS Event Log
                using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                    systemLog.WriteEntry("Failure during ActiveDirectory.WindowsService.MainTimerElapsed()" +
                                         Environment.NewLine +
                                         ex.Message + Environment.NewLine + ex.StackTrace,
                        EventLogEntryType.Error);

                _isRunning = false;
            }
            finally
            {
                // The logged due time is approximate; the timer starts after this write, measuring
                // from that moment.
                using (var systemLog = new EventLog("Application") {Source = "ESS.ADAM.Provisioning"})
                    systemLog.WriteEntry(
                        $"Starting timer; It should trigger in {_intervalMinutes} minutes @ {DateTime.Now.AddMinutes(_intervalMinutes)}",
                        EventLogEntryType.Information);

                _isRunning = false;
                // Restarts the timer after every pass, successful or not, which keeps the schedule
                // going; once OnStop has cleared the timer, nothing is restarted.
                _mainTimer?.Start();
            }
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        #region constructor

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Somewhat odd location where we assign the name of the EventLog to spawn from.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "ESS.ADAM.Provisioning";
        }

        #endregion
    }
}
