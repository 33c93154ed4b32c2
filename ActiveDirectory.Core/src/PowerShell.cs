/*
 * Runs PowerShell from managed code through System.Management.Automation. Creating an instance
 * sets the CurrentUser execution policy to Unrestricted, logging any error records and output
 * instead of throwing. RunScripts then runs every .ps1 file in a folder in sorted name order. Each
 * script gets its own runspace and one named string parameter. Error records, output and
 * exceptions are logged per script, so one failing script does not stop the others.
 */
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
    public class PowerShell : IDisposable
        {
        private static string _product = Assembly.GetExecutingAssembly().FullName.Split(',')[0];
        private static string _class = MethodBase.GetCurrentMethod().DeclaringType?.Name;

        public PowerShell()
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            SetExecutionPolicy();
            }

        public void Dispose()
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            }

        /// <summary>
        /// Called from the constructor. A failure is logged and swallowed, so the object is still
        /// built. The policy applies to the CurrentUser scope of the account the process runs as.
        /// </summary>
        private void SetExecutionPolicy()
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            try
                {
                using (System.Management.Automation.PowerShell ps = System.Management.Automation.PowerShell.Create())
                    {
                    ps.AddScript("Set-ExecutionPolicy -Scope CurrentUser -ExecutionPolicy UnRestricted -Force");
                    // Error records go to the Error stream and do not throw; each one is logged. A
                    // terminating error throws instead and reaches the catch below.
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
                }
            catch (Exception ex)
                {
                Logging.WriteException(method, ex, null);
                }
            }
        /// <summary>
        /// Returns true on every path that returns. Directory.GetFiles sits outside the loop's try,
        /// so a missing folder throws to the caller. Array.Sort uses the default string comparer,
        /// so 01-x.ps1 runs before 02-y.ps1.
        /// </summary>
        public bool RunScripts(string folder, string parameterName, string userOrGroupName)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            var scripts = System.IO.Directory.GetFiles(folder, "*.ps1"); // For ps1 file
            Array.Sort(scripts);
            foreach (var script in scripts)
                {
                try
                    {
                    try
                        {
                        using (var eventLog = new System.Diagnostics.EventLog("Application"))
                            {
                            // Writing this entry needs an event source already registered or rights
                            // to create one; if not, the failure is logged and the script still runs.
                            eventLog.Source = ("Example.ADAM.Provisioning");
                            eventLog.WriteEntry(method + " Running script " + script, System.Diagnostics.EventLogEntryType.Information);
                            }
                        }
                    catch (Exception ex)
                        {
                        Logging.WriteException(method, ex, null);
                        }

                    // Each script gets a fresh runspace, so variables and functions defined by one
                    // script are not seen by the next.
                    using (Runspace runSpace = RunspaceFactory.CreateRunspace())
                    using (System.Management.Automation.PowerShell ps = System.Management.Automation.PowerShell.Create())
                        {
                        PSCommand pscommand = new PSCommand();
                        // The script path and the name are put in single quotes with each quote
                        // doubled, and the path is run with the call operator, so a folder path
                        // with spaces stays one command and O'Neil is passed as 'O''Neil'.
                        pscommand.AddScript("& '" + script.Replace("'", "''") + "' -" + parameterName + " '" + (userOrGroupName ?? "").Replace("'", "''") + "'"); // paramaters
                        ps.Commands = pscommand;

                        // The runspace is opened and attached before Invoke runs the command in
                        // it.
                        runSpace.Open();
                        ps.Runspace = runSpace;
                        Collection<PSObject> result = ps.Invoke();
                        // Non-terminating errors arrive here and are logged. A terminating error
                        // throws out of Invoke to the outer catch, which logs it and moves on to
                        // the next script.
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
                            // Non-null output objects are joined line by line into one information
                            // entry.
                            var output = new List<String>();
                            foreach (var info in result)
                                {
                                if (info != null)
                                    output.Add(info.ToString());
                                }
                            Logging.WriteInformation(method, String.Join(System.Environment.NewLine, output));
                            }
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
