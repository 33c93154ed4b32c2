/*
 * Pairs an external id with a name for one group member or one group membership.
 */
namespace ActiveDirectory.Core.Enities
    {
    public class MemberDetails
        {
        public string ExternalId { get; set; }

        public string Name { get; set; }
        }
    }
