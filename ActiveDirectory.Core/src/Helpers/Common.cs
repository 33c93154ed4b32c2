using System;
using System.Linq;

namespace ActiveDirectory.Core.Helpers
    {
    /// <summary>
    /// Turns directory paths and names into the forms that searches, comparisons and log lines use.
    /// </summary>
    public static class Common
        {
        private const string InvalidAdCharacters = "\"/\\[]:;|=,+*?<>";

        /// <summary>
        /// The DN part of an entry path, e.g. "LDAP://server/CN=x,DC=y" gives "CN=x,DC=y"; a DN
        /// without a server part is returned as it is.
        /// </summary>
        public static string RemoveServerPath(string path)
            {
            var scheme = path.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0)
                return path;

            var slash = path.IndexOf('/', scheme + 3);
            return slash < 0 ? "" : path.Substring(slash + 1);
            }

        /// <summary>
        /// The DN without server part and without its DC= parts, for log lines.
        /// </summary>
        public static string Simplify(string path)
            {
            return string.Join(",", RemoveServerPath(path).Split(',').Where(p => !p.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase)));
            }

        /// <summary>
        /// The DN without server part and without its leading CN= parts, so the path of an entry
        /// and the DN of the OU it stands in give the same string.
        /// </summary>
        public static string GetOuOnly(string path)
            {
            return string.Join(",", RemoveServerPath(path).Split(',').Select(p => p.Trim()).SkipWhile(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)));
            }

        /// <summary>
        /// The value of one RDN, e.g. "OU=Y7" gives "Y7".
        /// </summary>
        public static string GetEntryName(string rdn)
            {
            return rdn.Substring(rdn.IndexOf('=') + 1);
            }

        /// <summary>
        /// The value of the first RDN of a DN or entry path.
        /// </summary>
        public static string GetCn(string dn)
            {
            return GetEntryName(RemoveServerPath(dn).Split(',')[0]);
            }

        /// <summary>
        /// Removes the characters that a directory name may not hold; null gives "".
        /// </summary>
        public static string StripInvalidAdCharacters(string name)
            {
            return new string((name ?? "").Where(c => InvalidAdCharacters.IndexOf(c) < 0).ToArray());
            }
        }
    }
