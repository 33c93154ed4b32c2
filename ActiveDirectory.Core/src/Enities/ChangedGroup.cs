/*
 * Carries one changed group in a batch of changes: its sequence number, external identifier, group
 * name, and the change type and action as strings.
 */
using System;

namespace ActiveDirectory.Core.Enities
    {
    public class ChangedGroup
        {
        public long Sequence { get; set; }
        public string ExternalIdentifier { get; set; }
        public string GroupName { get; set; }

        public string ChangeType { get; set; }

        public string Action { get; set; }
        }
    }
