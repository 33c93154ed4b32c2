/*
 * Describes a group to provision: its identifiers, names, company and mail fields, parent group,
 * OU mapping and its members as MemberDetails. ToString returns GroupName, so logs and debuggers
 * show the group's name, or null when it is unset.
 */
using System.Collections.Generic;

namespace ActiveDirectory.Core.Enities
    {
    public class ChangedGroupDetails
        {
        public string ExternalId { get; set; }
        public string GroupName { get; set; }
        public string GroupType { get; set; }
        public string DisplayName { get; set; }
        public string Company { get; set; }
        public string CompanyCode { get; set; }
        public string ParentGroupName { get; set; }
        public string Mail { get; set; }
        public string OuMapping { get; set; }
        public List<MemberDetails> Members { get; set; }

        public override string ToString()
            {
            return GroupName;
            }
        }
    }
