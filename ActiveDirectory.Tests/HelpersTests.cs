/*
 * Unit tests of the path and name helpers in Common and of EnumConvertor; they need neither the
 * directory nor the API.
 */
using ActiveDirectory.Core.Enums;
using ActiveDirectory.Core.Helpers;
using Xunit;

namespace ActiveDirectory.Tests
    {
    public class HelpersTests
        {
        [Fact]
        public void OuOnlyOfAnEntryPathEqualsItsOuMappingSoAMoveIsDecidedRight()
            {
            const string ou = "OU=Pupils,OU=School 1,DC=testlab,DC=example";

            // GetOuOnly must drop the scheme, server, port and CN, so that an entry's path
            // compares equal to a bare OU DN whatever the case of the scheme. A path in a
            // different OU must not compare equal.
            Assert.Equal(Common.GetOuOnly(ou), Common.GetOuOnly("LDAP://localhost/CN=amy.brown," + ou));
            Assert.Equal(Common.GetOuOnly(ou), Common.GetOuOnly("ldap://localhost:389/CN=amy.brown," + ou));
            Assert.NotEqual(Common.GetOuOnly(ou), Common.GetOuOnly("LDAP://localhost/CN=amy.brown,OU=Staff,OU=School 1,DC=testlab,DC=example"));
            }

        [Fact]
        public void PathsAndNamesTakeTheFormsThatSearchesAndLogsUse()
            {
            const string group = "LDAP://localhost/CN=Test Group 1,OU=Groups,DC=testlab,DC=example";

            Assert.Equal("CN=Test Group 1,OU=Groups,DC=testlab,DC=example", Common.RemoveServerPath(group));
            // A DN that has no server part comes back unchanged.
            Assert.Equal("CN=x,DC=testlab", Common.RemoveServerPath("CN=x,DC=testlab"));
            // Simplify drops the DC components as well as the server part.
            Assert.Equal("CN=Test Group 1,OU=Groups", Common.Simplify(group));
            Assert.Equal("Test Group 1", Common.GetCn(group));
            Assert.Equal("Y7", Common.GetEntryName("OU=Y7"));
            // The quote, slashes, brackets, colon, semicolon, bar, equals sign, comma, plus, star,
            // question mark and angle brackets are removed. Spaces and dots stay, and null gives
            // an empty string.
            Assert.Equal("ab c.d", Common.StripInvalidAdCharacters("a\"/\\[]:;|=,+*?<>b c.d"));
            Assert.Equal("", Common.StripInvalidAdCharacters(null));
            }

        [Fact]
        public void SourceCodesDecodeToTheirActionsAndUnknownOtherwise()
            {
            Assert.Equal(ActionType.Create, EnumConvertor.DecodeActionType("C"));
            Assert.Equal(ActionType.Update, EnumConvertor.DecodeActionType("U"));
            Assert.Equal(ActionType.Delete, EnumConvertor.DecodeActionType("D"));
            Assert.Equal(ActionType.Unknown, EnumConvertor.DecodeActionType("X"));
            Assert.Equal(ChangeType.GroupMembership, EnumConvertor.DecodeChangeType("GM"));
            Assert.Equal(ChangeType.Unknown, EnumConvertor.DecodeChangeType("UC"));
            }
        }
    }
