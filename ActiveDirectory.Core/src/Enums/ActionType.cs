namespace ActiveDirectory.Core.Enums
    {
    /// <summary>
    /// What a change record asks for: C, U or D from the source.
    /// </summary>
    public enum ActionType
        {
        Unknown,
        Create,
        Update,
        Delete
        }
    }
