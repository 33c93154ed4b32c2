using System;

namespace ActiveDirectory.Core.Helpers
    {
    /// <summary>
    /// Reads and writes the values under HKEY_LOCAL_MACHINE\SOFTWARE\ActiveDirectory.Core.
    /// </summary>
    public static class Registry
        {
        private const string KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\ActiveDirectory.Core";

        /// <summary>
        /// The first change sequence to ask for; 0 when the value is missing.
        /// </summary>
        public static long GetSequence()
            {
            return Convert.ToInt64(Microsoft.Win32.Registry.GetValue(KeyName, "Sequence", null) ?? 0);
            }

        public static void SetSequence(long sequence)
            {
            Microsoft.Win32.Registry.SetValue(KeyName, "Sequence", sequence, Microsoft.Win32.RegistryValueKind.QWord);
            }

        /// <summary>
        /// The attribute that holds the anchor value; Constants.DefaultAnchorAttribute when the
        /// value is missing.
        /// </summary>
        public static string GetAnchorAttribute()
            {
            return Microsoft.Win32.Registry.GetValue(KeyName, "AnchorAttribute", null) as string ?? Constants.DefaultAnchorAttribute;
            }

        /// <summary>
        /// The organisation id, whose lower-case form is the key of every API response body.
        /// </summary>
        public static string GetOrganisationId()
            {
            return Microsoft.Win32.Registry.GetValue(KeyName, "OrganisationId", null) as string;
            }
        }
    }
