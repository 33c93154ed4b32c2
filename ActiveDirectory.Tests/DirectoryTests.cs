/*
 * Runs LocalAd and the Engine's developer routines against the test domain, then checks the
 * resulting directory objects: OUs, attributes, group membership, names, location and the disabled
 * flag.
 */
using System;
using System.Collections.Generic;

using ActiveDirectory.Core;
using Xunit;

namespace ActiveDirectory.Tests
    {
    [Collection("Hosts")]
    public class DirectoryTests
        {
        /// <summary>
        /// The tests rely on employeeID being the attribute that GetUserByAnchorAttribute matches.
        /// Below, 20573 is expected to find the account whose employeeID is "ADAM-20573".
        /// </summary>
        private readonly LocalAd _ad = new LocalAd("employeeID");

        [Fact]
        public void DeveloperTesting1CreatesTheOuTheUserAndTheMemberships()
            {
            new Engine().DeveloperTesting1();

            Assert.NotNull(_ad.GetOuByDn("OU=School 99,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example"));
            var user = _ad.GetUser("jdoe");
            Assert.Equal("John Doe (Changed)", user.Properties["displayName"].Value);
            Assert.Equal("1234", user.Properties["pager"].Value);
            Assert.True(_ad.UserIsMemberOf(user, "CN=Test Group 1,OU=Groups2,OU=School1,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example"));
            Assert.True(_ad.UserIsMemberOf(user, "CN=Test Group 2,OU=Groups2,OU=School1,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example"));
            }

        [Fact]
        public void DeveloperTesting3RenamesMovesAndDisablesTheAnchoredUser()
            {
            // The target OU and an enabled account are set up first, so that the rename, the move
            // and the disable are each visible afterwards.
            Assert.True(_ad.CreateOuLevels("OU=Disabled,OU=Users,OU=ADP-TEST,OU=Schools,OU=DevTesting,DC=testlab,DC=example"));
            _ad.CreateUser("OU=Users,OU=ADP-TEST,OU=Schools,OU=DevTesting,DC=testlab,DC=example", "Jane.Start-2026", new Dictionary<string, string>
                {
                { "sAMAccountName", "Jane.Smith" },
                { "displayName", "Jane Smith" },
                { "employeeID", "ADAM-20573" }
                });
            _ad.EnableUserAccount("Jane.Smith");

            new Engine().DeveloperTesting3();

            var user = _ad.GetUserByAnchorAttribute(20573);
            Assert.Equal("Jane.Smith.X", user.Properties["sAMAccountName"].Value);
            Assert.EndsWith("/CN=Jane.Smith.X,OU=Disabled,OU=Users,OU=ADP-TEST,OU=Schools,OU=DevTesting,DC=testlab,DC=example", user.Path);
            // Bit 2 of userAccountControl is the account-disabled flag; masking with it gives 2
            // when the flag is set and 0 when it is not.
            Assert.Equal(2, Convert.ToInt32(user.Properties["userAccountControl"].Value) & 2);
            }

        [Fact]
        public void CreateOuLevelsRefusesBadPathsAndCreatesParentsFirst()
            {
            // A DN without a comma is expected to be refused, and so is one whose first OU name is
            // empty.
            Assert.False(_ad.CreateOuLevels("OU=NoComma"));
            Assert.False(_ad.CreateOuLevels("OU=,OU=Empty Name,DC=testlab,DC=example"));

            // None of the three levels exists beforehand, so success means each parent was made
            // before its child.
            Assert.True(_ad.CreateOuLevels("OU=Level 3,OU=Level 2,OU=Level 1,DC=testlab,DC=example"));
            Assert.NotNull(_ad.GetOuByDn("OU=Level 1,DC=testlab,DC=example"));
            Assert.NotNull(_ad.GetOuByDn("OU=Level 2,OU=Level 1,DC=testlab,DC=example"));
            Assert.NotNull(_ad.GetOuByDn("OU=Level 3,OU=Level 2,OU=Level 1,DC=testlab,DC=example"));
            }
        }
    }
