/*
 * Holds two user shapes. ChangedUser is one entry in a batch of changes: a sequence number,
 * external identifier, user name, and the change type and action as strings. ChangedUserDetails is
 * the full record used to provision an account, with several mail addresses, home drive and
 * profile paths, its groups as MemberDetails, and free-form attribute and mapped-drive maps keyed
 * by string. Its ToString returns UserPrincipalName.
 */
using System;
using System.Collections.Generic;

namespace ActiveDirectory.Core.Enities
    {
    public class ChangedUser
        {
        public long Sequence { get; set; }

        public string ExternalIdentifier { get; set; }

        public string UserName { get; set; }

        public string ChangeType { get; set; }

        public string Action { get; set; }
        }

    public class ChangedUserDetails
        {
        public string ExternalId { get; set; }

        public string UserType { get; set; }

        public string EmployeeId { get; set; }
        public string sAMAccountName { get; set; }
        public string UserPrincipalName { get; set; }
        public string GivenName { get; set; }
        public string Sn { get; set; }
        public string DisplayName { get; set; }
        public string Company { get; set; }
        public string CompanyCode { get; set; }
        public List<string> Mail { get; set; }
        public string OuMapping { get; set; }
        public string HomeDriveLetter { get; set; }
        public string HomeDrivePath { get; set; }
        public string ProfilePath { get; set; }

        public List<MemberDetails> MemberOf { get; set; }


        public Dictionary<string, string> Attributes { get; set; }
        public Dictionary<string, string> MappedDrives { get; set; }

        public override string ToString()
            {
            return UserPrincipalName;
            }
        }
    }
