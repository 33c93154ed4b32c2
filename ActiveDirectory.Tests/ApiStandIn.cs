/*
 * Starts the ProvisioningApi program under mono as a shared xUnit fixture. Tests shape what it
 * serves by editing the public lists and dictionaries and then calling Save to rewrite the JSON
 * file the server reads. Parallel testing is turned off for the whole assembly, so tests sharing
 * this fixture, the registry and the process environment run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using ActiveDirectory.Core.Enities;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ActiveDirectory.Tests
    {
    /// <summary>
    /// Runs stubs/ProvisioningApi on the port of the test config, serving a data file that each
    /// test fills and saves; the registry holds its organisation id.
    /// </summary>
    public class ApiStandIn : IDisposable
        {
        public const string OrganisationId = "Test-Organisation";

        private readonly Process _process;
        /// <summary>
        /// Each fixture instance gets a fresh temp file, so separate runs do not share data;
        /// Dispose deletes it.
        /// </summary>
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");

        public string ClientSecret = "sample-secret";
        public List<ChangedUser> ChangedUsers = new List<ChangedUser>();
        public List<ChangedGroup> ChangedGroups = new List<ChangedGroup>();
        public Dictionary<string, ChangedUserDetails> Users = new Dictionary<string, ChangedUserDetails>();
        public Dictionary<string, ChangedGroupDetails> Groups = new Dictionary<string, ChangedGroupDetails>();
        public Dictionary<string, string> Passwords = new Dictionary<string, string>();

        public ApiStandIn()
            {
            // This writes under HKEY_LOCAL_MACHINE, which needs rights to change that hive. The
            // value matches the organisationId that Save puts in the data file.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ActiveDirectory.Core", "OrganisationId", OrganisationId);
            // The file must exist before the server starts, since the server reads it on every
            // request.
            Save();

            var ready = new ManualResetEventSlim();
            _process = new Process
                {
                StartInfo = new ProcessStartInfo("mono", "ProvisioningApi.exe \"" + _dataFile + "\" http://localhost:5081/")
                    {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                    }
                };
            // Any line on standard output counts as ready. ProvisioningApi prints its "Serving"
            // line only after its listener has started.
            _process.OutputDataReceived += (sender, e) => ready.Set();
            _process.Start();
            _process.BeginOutputReadLine();
            // The result of the wait is not checked, so after 30 seconds without output the
            // constructor returns anyway.
            ready.Wait(TimeSpan.FromSeconds(30));
            }

        /// <summary>
        /// Empties the changes and records and restores the client secret of the settings.
        /// </summary>
        public void Clear()
            {
            // Clear only resets memory; the data file keeps its old content until the next Save.
            ClientSecret = "sample-secret";
            ChangedUsers.Clear();
            ChangedGroups.Clear();
            Users.Clear();
            Groups.Clear();
            Passwords.Clear();
            }

        /// <summary>
        /// Writes the changes and records to the data file, which the stand-in reads on each request.
        /// </summary>
        public void Save()
            {
            File.WriteAllText(_dataFile, JsonConvert.SerializeObject(new
                {
                organisationId = OrganisationId,
                clientId = "provisioning-client",
                clientSecret = ClientSecret,
                changes = new { changedUsers = ChangedUsers, changedGroups = ChangedGroups },
                users = Users,
                groups = Groups,
                passwords = Passwords
                }));
            }

        public void Dispose()
            {
            _process.Kill();
            File.Delete(_dataFile);
            }
        }

    /// <summary>
    /// All test classes marked [Collection("Hosts")] share this one ApiStandIn, which is made
    /// before the first of them runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("Hosts")]
    public class HostsCollection : ICollectionFixture<ApiStandIn>
        {
        }
    }
