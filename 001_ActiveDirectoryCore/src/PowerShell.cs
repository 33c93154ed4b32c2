using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Web.Security;

using ActiveDirectory.Core.Helpers;

namespace ActiveDirectory.Core
    {
    /// <summary>
    /// Runs every .ps1 in a folder for one user or group, logging the errors and output of each
    /// script.
    /// </summary>
    public class PowerShell : IDisposable
        {
        private static string _product = Assembly.GetExecutingAssembly().FullName.Split(',')[0];
        private static string _class = MethodBase.GetCurrentMethod().DeclaringType?.Name;

        public PowerShell()
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            // Sets the CurrentUser policy so the later unsigned scripts can run under this
            // account.
            SetExecutionPolicy();
            }

        public void Dispose()
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            }

        private void SetExecutionPolicy()
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            try
                {
                System.Management.Automation.PowerShell ps = System.Management.Automation.PowerShell.Create();
                ps.AddScript("Set-ExecutionPolicy -Scope CurrentUser -ExecutionPolicy UnRestricted -Force");
                var results = ps.Invoke();
                if (ps.Streams.Error.Any())
                    {
                    foreach (ErrorRecord error in ps.Streams.Error)
                        {
                        Logging.WritePowerShellError(method, error);
                        }
                    }
                if (results.Any())
                    {
                    var output = new List<String>();
                    foreach (var result in results)
                        {
                        if (result != null)
                            output.Add(result.ToString());
                        }
                    Logging.WriteInformation(method, String.Join(System.Environment.NewLine, output));
                    }
                }
            catch (Exception ex)
                {
                Logging.WriteException(method, ex, null);
                }
            }
        /// <summary>
        /// One failing script is logged and the next still runs; always returns true.
        /// </summary>
        public bool RunScripts(string folder, string parameterName, string userOrGroupName)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            var scripts = System.IO.Directory.GetFiles(folder, "*.ps1"); // For ps1 file
            // Sorted so scripts run in name order, e.g. "01-home.ps1" before "02-mail.ps1".
            Array.Sort(scripts);
            foreach (var script in scripts)
                {
                try
                    {
                    using (var eventLog = new System.Diagnostics.EventLog("Application"))
                        {
                        // Writing this entry needs an event source already registered or rights to
                        // create one; if not, the script is skipped and only logged.
                        eventLog.Source = ("Example.ADAM.Provisioning");
                        eventLog.WriteEntry(method + " Running script " + script, System.Diagnostics.EventLogEntryType.Information);
                        }

                    Runspace runSpace = RunspaceFactory.CreateRunspace();
                    System.Management.Automation.PowerShell ps = System.Management.Automation.PowerShell.Create();

                    PSCommand pscommand = new PSCommand();
                    // The name is put in single quotes with each quote doubled, so O'Neil is
                    // passed as 'O''Neil' and stays one argument. The script path itself is not
                    // quoted, so a folder path with spaces breaks the command.
                    pscommand.AddScript(script + " -" + parameterName + " '" + (userOrGroupName ?? "").Replace("'", "''") + "'"); // paramaters
                    ps.Commands = pscommand;

                    runSpace.Open();
                    ps.Runspace = runSpace;
                    Collection<PSObject> result = ps.Invoke();
                    if (ps.Streams.Error.Count > 0)
                        {
                        foreach (ErrorRecord error in ps.Streams.Error)
                            {
                            Logging.WritePowerShellError(method, error);
                            }
                        }
                    // INFORMATION
                    if (result.Any())
                        {
                        var output = new List<String>();
                        foreach (var info in result)
                            {
                            if (info != null)
                                output.Add(info.ToString());
                            }
                        Logging.WriteInformation(method, String.Join(System.Environment.NewLine, output));
                        }
                    }
                catch (Exception ex)
                    {
                    Logging.WriteException(method, ex, null);
                    }
                }
            return true;
            }
        }
    }
