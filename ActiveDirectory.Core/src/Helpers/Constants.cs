namespace ActiveDirectory.Core.Helpers
    {
    public static class Constants
        {
        /// <summary>
        /// The directory attribute that holds a user's anchor value when the registry names none.
        /// </summary>
        public const string DefaultAnchorAttribute = "employeeID";
        }
    }
