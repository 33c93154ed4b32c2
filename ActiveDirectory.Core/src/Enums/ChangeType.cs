namespace ActiveDirectory.Core.Enums
    {
    /// <summary>
    /// The kind of a change record: GM from the source is a group membership change.
    /// </summary>
    public enum ChangeType
        {
        Unknown,
        GroupMembership
        }
    }
