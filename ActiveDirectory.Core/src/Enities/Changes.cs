/*
 * Groups one batch of changed users and changed groups under a single sequence number.
 */
using System.Collections.Generic;

namespace ActiveDirectory.Core.Enities
    {
    public class Changes
        {
        public long SequenceNumber { get; set; }

        public List<ChangedUser> ChangedUsers { get; set; }

        public List<ChangedGroup> ChangedGroups { get; set; }
        }
    }
