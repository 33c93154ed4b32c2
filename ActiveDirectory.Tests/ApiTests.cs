/*
 * Checks the Engine's reads from the API against ApiStandIn: change lists from a given sequence,
 * user and group records, passwords, and refusal once the client credentials stop matching.
 */
using ActiveDirectory.Core;
using ActiveDirectory.Core.Enities;
using Xunit;

namespace ActiveDirectory.Tests
    {
    [Collection("Hosts")]
    public class ApiTests
        {
        private readonly ApiStandIn _api;

        /// <summary>
        /// xUnit builds the class once per test, so every test starts from this seed: users at
        /// sequences 10 and 12, a group at 11, and one password.
        /// </summary>
        public ApiTests(ApiStandIn api)
            {
            _api = api;
            _api.Clear();
            _api.ChangedUsers.Add(new ChangedUser { Sequence = 10, ExternalIdentifier = "api-u1", Action = "C" });
            _api.ChangedUsers.Add(new ChangedUser { Sequence = 12, ExternalIdentifier = "api-u2", Action = "U" });
            _api.ChangedGroups.Add(new ChangedGroup { Sequence = 11, ExternalIdentifier = "api-g1", Action = "U", ChangeType = "GM" });
            _api.Users["api-u1"] = new ChangedUserDetails { ExternalId = "api-u1", EmployeeId = "501", sAMAccountName = "first.user" };
            _api.Users["api-u2"] = new ChangedUserDetails { ExternalId = "api-u2", EmployeeId = "502", sAMAccountName = "second.user" };
            _api.Groups["api-g1"] = new ChangedGroupDetails { ExternalId = "api-g1", GroupName = "Api Group", Members = new System.Collections.Generic.List<MemberDetails> { new MemberDetails { ExternalId = "api-u1", Name = "first.user" } } };
            _api.Passwords["api-u1"] = "Secret-501";
            _api.Save();
            }

        [Fact]
        public void GetChangesReturnsTheChangesFromTheSequenceOn()
            {
            // Reading from 0 returns every change, and SequenceNumber is expected to be the
            // highest of them, 12.
            var engine = new Engine();

            (Changes all, bool allWorked) = engine.GetChanges(0);
            Assert.True(allWorked);
            Assert.Equal(12, all.SequenceNumber);
            Assert.Equal(new long[] { 10, 12 }, all.ChangedUsers.ConvertAll(u => u.Sequence));
            Assert.Equal("api-g1", Assert.Single(all.ChangedGroups).ExternalIdentifier);

            (Changes later, bool laterWorked) = engine.GetChanges(11);
            Assert.True(laterWorked);
            Assert.Equal(12, later.SequenceNumber);
            // The lower bound is inclusive: from 11, the group at 11 and the user at 12 come back,
            // but the user at 10 does not.
            Assert.Equal("api-u2", Assert.Single(later.ChangedUsers).ExternalIdentifier);
            Assert.Equal(11, Assert.Single(later.ChangedGroups).Sequence);

            (Changes none, bool noneWorked) = engine.GetChanges(13);
            // With nothing at or above 13, the server answers 204, and the engine is expected to
            // report success with null Changes.
            Assert.True(noneWorked);
            Assert.Null(none);
            }

        [Fact]
        public void GetUserAndGetGroupDecodeTheirRecords()
            {
            var engine = new Engine();

            Assert.Equal("first.user", engine.GetUser("api-u1").user.sAMAccountName);
            Assert.Equal("502", engine.GetUser("api-u2").user.EmployeeId);
            (ChangedGroupDetails group, bool worked) = engine.GetGroup("api-g1");
            Assert.True(worked);
            Assert.Equal("first.user", Assert.Single(group.Members).Name);

            // Unknown ids get a 404 answer, which GetUser and GetGroup are expected to report as
            // not worked.
            Assert.False(engine.GetUser("no-such-user").worked);
            Assert.False(engine.GetGroup("no-such-group").worked);
            }

        [Fact]
        public void GetPasswordGivesThePasswordOrEmpty()
            {
            var engine = new Engine();

            Assert.Equal("Secret-501", engine.GetPassword("api-u1"));
            // api-u2 has no password, so the server answers 204 and GetPassword is expected to
            // give an empty string.
            Assert.Equal("", engine.GetPassword("api-u2"));
            }

        [Fact]
        public void ChangesAreRefusedWhenTheClientSecretNoLongerMatches()
            {
            // The token request then fails with invalid_client. The next test's constructor calls
            // Clear, which restores the matching value.
            _api.ClientSecret = "another-secret";
            _api.Save();

            Assert.False(new Engine().GetChanges(0).worked);
            }
        }
    }
