/*
 * Drives whole passes of Engine.Run. Each test seeds user and group records in ApiStandIn, serves
 * one change numbered with the registry sequence, runs the engine and inspects the directory
 * through LocalAd. The registry sequence and the directory objects outlive each test, so every
 * test uses its own ids, employee numbers and names.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;

using ActiveDirectory.Core;
using ActiveDirectory.Core.Enities;
using Xunit;

namespace ActiveDirectory.Tests
    {
    /// <summary>
    /// Passes of Engine.Run against the DC and the API stand-in, each change applied from the
    /// stored sequence on.
    /// </summary>
    [Collection("Hosts")]
    public class RunTests
        {
        /// <summary>
        /// These are the OUs that AddUser and AddGroup put in OuMapping. Users are expected to land
        /// in the OU their record names, and groups under Groups.
        /// </summary>
        private const string Pupils = "OU=Pupils,OU=Run School,OU=Schools,DC=testlab,DC=example";
        private const string Leavers = "OU=Leavers,OU=Run School,OU=Schools,DC=testlab,DC=example";
        private const string Groups = "OU=Groups,OU=Run School,OU=Schools,DC=testlab,DC=example";

        private readonly ApiStandIn _api;
        private readonly LocalAd _ad = new LocalAd("employeeID");

        public RunTests(ApiStandIn api)
            {
            _api = api;
            // Clear resets only the API data; the registry sequence and anything created in the
            // directory stay from earlier tests.
            _api.Clear();
            }

        /// <summary>
        /// employeeId is given as digits. The created account is expected to hold "ADAM-" followed
        /// by those digits in employeeID, and to be found by the number, for example 4001.
        /// </summary>
        private void AddUser(string id, string employeeId, string name, string ou, params string[] groupIds)
            {
            _api.Users[id] = new ChangedUserDetails
                {
                ExternalId = id, UserType = "Pupil", EmployeeId = employeeId, sAMAccountName = name,
                UserPrincipalName = name + "@testlab.example", GivenName = "Given " + employeeId, Sn = "Sn " + employeeId,
                DisplayName = "Display " + employeeId, CompanyCode = "777", OuMapping = ou,
                MemberOf = groupIds.Select(g => new MemberDetails { ExternalId = g, Name = g }).ToList()
                };
            _api.Passwords[id] = "Start-" + employeeId + "!";
            }

        /// <summary>
        /// Member names are read from _api.Users, so each member id must first be added with
        /// AddUser, or the indexer throws KeyNotFoundException.
        /// </summary>
        private void AddGroup(string id, string name, params string[] memberIds)
            {
            _api.Groups[id] = new ChangedGroupDetails
                {
                ExternalId = id, GroupName = name, GroupType = "Club", CompanyCode = "777", OuMapping = Groups,
                Members = memberIds.Select(m => new MemberDetails { ExternalId = m, Name = _api.Users[m].sAMAccountName }).ToList()
                };
            }

        /// <summary>
        /// Serves one change numbered with the stored sequence, then runs a pass.
        /// </summary>
        private void Pass(string action, string userId = null, string groupId = null)
            {
            // Numbering the change with the stored sequence places it exactly at the lower bound
            // of the server's inclusive filter, which is where the engine is expected to start
            // reading.
            var sequence = Core.Helpers.Registry.GetSequence();
            _api.ChangedUsers.Clear();
            _api.ChangedGroups.Clear();
            if (userId != null)
                _api.ChangedUsers.Add(new ChangedUser { Sequence = sequence, ExternalIdentifier = userId, Action = action, ChangeType = "UC" });
            if (groupId != null)
                _api.ChangedGroups.Add(new ChangedGroup { Sequence = sequence, ExternalIdentifier = groupId, Action = action, ChangeType = "GM" });
            _api.Save();

            Assert.True(new Engine().Run());
            }

        private bool IsMember(string name, string group)
            {
            // The group's CN is expected to be the company code, a space, and the group name, for
            // example "777 Chess" for AddGroup("run-g1", "Chess").
            return _ad.UserIsMemberOf(_ad.GetUser(name), "CN=" + group + "," + Groups);
            }

        private static bool IsDisabled(DirectoryEntry user)
            {
            return (Convert.ToInt32(user.Properties["userAccountControl"].Value) & 2) != 0;
            }

        [Fact]
        public void CreateMakesTheUserInItsOuWithItsGroupsAndRunsTheScripts()
            {
            Directory.CreateDirectory("UserScripts");
            var seen = Path.GetFullPath("UserScripts/seen.txt");
            File.Delete(seen);
            // The script appends the ADAM-action variable and its User argument, so the single
            // line "C carl.create" proves it ran once for the create.
            File.WriteAllText("UserScripts/01-record.ps1", "param($User)\nAdd-Content -Path '" + seen + "' -Value \"${env:ADAM-action} $User\"\n");
            AddUser("run-u1", "4001", "carl.create", Pupils, "run-g1", "run-g2");
            AddGroup("run-g1", "Chess");
            AddGroup("run-g2", "Drama");
            // With the sequence at 100, the change is served as 100. After the pass, the stored
            // sequence is expected to be 101, one past the change applied.
            Core.Helpers.Registry.SetSequence(100);

            Pass("C", "run-u1");

            var user = _ad.GetUserByAnchorAttribute(4001);
            Assert.EndsWith("/CN=carl.create," + Pupils, user.Path);
            Assert.Equal("ADAM-4001", user.Properties["employeeID"].Value);
            Assert.Equal("Display 4001", user.Properties["displayName"].Value);
            Assert.Equal("Given 4001", user.Properties["givenName"].Value);
            Assert.Equal("Sn 4001", user.Properties["sn"].Value);
            // A new account is enabled only once its password is set, which Mono cannot do.
            Assert.True(IsDisabled(user));
            Assert.True(IsMember("carl.create", "777 Chess"));
            Assert.True(IsMember("carl.create", "777 Drama"));
            Assert.Equal(101, Core.Helpers.Registry.GetSequence());
            Assert.Equal("C carl.create", File.ReadAllText(seen).Trim());
            Directory.Delete("UserScripts", true);
            }

        [Fact]
        public void UpdateRenamesAndMovesTheAnchoredUser()
            {
            AddUser("run-u2", "4002", "una.update", Pupils);
            Pass("C", "run-u2");
            // The record keeps the same external id and employee number but has a new name and OU,
            // so the update must find the account by its anchor, not by its name.
            AddUser("run-u2", "4002", "una.renamed", Leavers);

            Pass("U", "run-u2");

            var user = _ad.GetUserByAnchorAttribute(4002);
            Assert.EndsWith("/CN=una.renamed," + Leavers, user.Path);
            Assert.Equal("una.renamed", user.Properties["sAMAccountName"].Value);
            Assert.Null(_ad.GetUser("una.update"));
            }

        [Fact]
        public void DeleteDisablesAndMovesTheUser()
            {
            AddUser("run-u3", "4003", "dora.delete", Pupils);
            Pass("C", "run-u3");
            // The account is enabled by hand first, since the create leaves it disabled; this
            // makes the delete's disabling observable.
            _ad.EnableUserAccount("dora.delete");
            AddUser("run-u3", "4003", "dora.delete", Leavers);

            Pass("D", "run-u3");

            var user = _ad.GetUserByAnchorAttribute(4003);
            Assert.True(IsDisabled(user));
            Assert.EndsWith("/CN=dora.delete," + Leavers, user.Path);
            }

        [Fact]
        public void GroupMembershipAddsMissingMembersAndRemovesOnlyItsOwn()
            {
            AddUser("run-u4", "4004", "gary.gone", Pupils);
            AddUser("run-u5", "4005", "nina.new", Pupils);
            AddGroup("run-g3", "Choir", "run-u4");
            Pass("U", groupId: "run-g3");
            Assert.True(IsMember("gary.gone", "777 Choir"));
            // This account has no employeeID and joins the group directly rather than through the
            // API, so the pass must leave its membership in place.
            _ad.CreateUser(Pupils, "Hand.Start-2026", new Dictionary<string, string> { { "sAMAccountName", "hand.made" }, { "displayName", "Hand Made" } });
            _ad.AddUsersToGroup(_ad.GetGroup("777 Choir"), new List<string> { "hand.made" });
            AddGroup("run-g3", "Choir", "run-u5");

            Pass("U", groupId: "run-g3");

            // nina.new was never sent as a user change, so the group pass is expected to create
            // the account before adding it to the group.
            Assert.NotNull(_ad.GetUserByAnchorAttribute(4005));
            Assert.True(IsMember("nina.new", "777 Choir"));
            Assert.False(IsMember("gary.gone", "777 Choir"));
            Assert.True(IsMember("hand.made", "777 Choir"));
            }

        [Fact]
        public void NoChangesLeaveTheSequence()
            {
            AddUser("run-u6", "4006", "nick.none", Pupils);
            // Sequence 10 is below the stored 500, so the server answers 204 and nothing is
            // applied.
            _api.ChangedUsers.Add(new ChangedUser { Sequence = 10, ExternalIdentifier = "run-u6", Action = "C" });
            _api.Save();
            Core.Helpers.Registry.SetSequence(500);

            Assert.True(new Engine().Run());

            Assert.Equal(500, Core.Helpers.Registry.GetSequence());
            Assert.Null(_ad.GetUserByAnchorAttribute(4006));
            }
        }
    }
