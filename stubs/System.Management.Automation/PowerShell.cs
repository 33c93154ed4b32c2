// Stand-in for System.Management.Automation.PowerShell: runs the script text in one pwsh process.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

using System.Management.Automation.Runspaces;

namespace System.Management.Automation
    {
    /// <summary>
    /// Holds the script text; Invoke runs it with pwsh from the PATH, standard output lines
    /// becoming the results and standard error lines the error records.
    /// </summary>
    public class PowerShell : IDisposable
        {
        private StringBuilder _script = new StringBuilder();

        public PSCommand Commands
            {
            set { _script = value.Script; }
            }

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
            {
            return new PowerShell();
            }

        public PowerShell AddScript(string script)
            {
            _script.AppendLine(script);
            return this;
            }

        public Collection<PSObject> Invoke()
            {
            var results = new Collection<PSObject>();
            var startInfo = new ProcessStartInfo("pwsh", "-NoLogo -NoProfile -NonInteractive -OutputFormat Text -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(_script.ToString())))
                {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
                };
            startInfo.EnvironmentVariables["NO_COLOR"] = "1";

            using (var process = new Process { StartInfo = startInfo })
                {
                process.ErrorDataReceived += (sender, e) =>
                    {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                        Streams.Error.Add(new ErrorRecord(e.Data));
                    };
                process.Start();
                process.BeginErrorReadLine();

                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    results.Add(new PSObject(line));

                process.WaitForExit();
                }

            return results;
            }

        /// <summary>
        /// Each Invoke ends its own process, so nothing is left to release.
        /// </summary>
        public void Dispose()
            {
            }
        }

    /// <summary>
    /// The error stream of one PowerShell.
    /// </summary>
    public class PSDataStreams
        {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
        }

    /// <summary>
    /// One output line of a script.
    /// </summary>
    public class PSObject
        {
        private readonly object _value;

        public PSObject(object value)
            {
            _value = value;
            }

        public override string ToString()
            {
            return _value?.ToString();
            }
        }

    /// <summary>
    /// One error line of a script.
    /// </summary>
    public class ErrorRecord
        {
        private readonly string _message;

        public ErrorRecord(string message)
            {
            _message = message;
            }

        public override string ToString()
            {
            return _message;
            }
        }
    }
