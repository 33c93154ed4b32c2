/*
 * Tests PowerShell.RunScripts with throwaway script folders. It checks that scripts run in
 * file-name order despite a failure, that the argument and environment variables reach them, and
 * that an event-log failure does not stop them.
 */
using System;
using System.IO;

using ActiveDirectory.Core;
using Xunit;

namespace ActiveDirectory.Tests
    {
    public class PowerShellTests
        {
        [Fact]
        public void RunScriptsRunsEachScriptInNameOrderAfterAFailure()
            {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + " scripts");
            Directory.CreateDirectory(folder);
            var outFile = Path.Combine(folder, "out.txt");
            File.WriteAllText(Path.Combine(folder, "01-fails.ps1"), "param($User)\nthrow 'first script fails'\n");
            // The braces in ${env:ADAM-test} let PowerShell read a variable whose name contains a
            // hyphen. The script writes the User argument and that variable, separated by a bar.
            File.WriteAllText(Path.Combine(folder, "02-writes.ps1"), "param($User)\nSet-Content -Path '" + outFile + "' -Value \"$User|${env:ADAM-test}\"\n");
            Environment.SetEnvironmentVariable("ADAM-test", "from the engine");

            // The apostrophe checks that the value reaches the script intact. True is expected
            // even though 01-fails.ps1 throws.
            Assert.True(new PowerShell().RunScripts(folder, "User", "O'Neil"));

            Assert.Equal("O'Neil|from the engine", File.ReadAllText(outFile).Trim());
            }

        [Fact]
        public void RunScriptsRunsTheScriptWhenItsEventSourceCannotBeMade()
            {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Application"));
            // A file where Mono's file event log keeps the source's folder stops the source being made.
            File.WriteAllText(Path.Combine(folder, "Application", "Example.ADAM.Provisioning"), "");
            var outFile = Path.Combine(folder, "out.txt");
            File.WriteAllText(Path.Combine(folder, "01-writes.ps1"), "param($Group)\nSet-Content -Path '" + outFile + "' -Value $Group\n");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
                {
                new PowerShell().RunScripts(folder, "Group", "777 Choir");
                }
            finally
                {
                // This is reset in finally so that later tests use the normal event log even if
                // RunScripts throws.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                }

            Assert.Equal("777 Choir", File.ReadAllText(outFile).Trim());
            }
        }
    }
