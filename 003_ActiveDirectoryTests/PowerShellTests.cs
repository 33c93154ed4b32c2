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
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var outFile = Path.Combine(folder, "out.txt");
            File.WriteAllText(Path.Combine(folder, "01-fails.ps1"), "param($User)\nthrow 'first script fails'\n");
            File.WriteAllText(Path.Combine(folder, "02-writes.ps1"), "param($User)\nSet-Content -Path '" + outFile + "' -Value \"$User|${env:ADAM-test}\"\n");
            Environment.SetEnvironmentVariable("ADAM-test", "from the engine");

            Assert.True(new PowerShell().RunScripts(folder, "User", "O'Neil"));

            Assert.Equal("O'Neil|from the engine", File.ReadAllText(outFile).Trim());
            }
        }
    }
