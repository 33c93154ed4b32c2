/*
 * Creates and changes user, group and OU objects in Active Directory through
 * System.DirectoryServices, with one instance per anchor attribute name. The constructor loads the
 * server path and decrypts the service account from app settings. Every later write binds to
 * LdapServerPath plus a slash and a DN, using those credentials and ServerBind. Lookups run a
 * DirectorySearcher on a default DirectoryEntry, which uses the process's own identity; they read
 * only distinguishedName and then rebind to that DN with the service account. CreateUser and
 * CreateGroup first call CreateOuLevels; CreateUser then sets the password, enables the account
 * and writes the other attributes, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Security;

using ActiveDirectory.Core.Helpers;

namespace ActiveDirectory.Core
    {
    public class LocalAd
        {
        /// <summary>
        /// First comma-separated part of the assembly full name, that is its simple name. Joined
        /// with _class and a method name, it forms log prefixes such as Name.LocalAd.CreateUser().
        /// </summary>
        private static string _product = Assembly.GetExecutingAssembly().FullName.Split(',')[0];
        /// <summary>
        /// This runs in the static initializer, so GetCurrentMethod is the type initializer and
        /// DeclaringType is LocalAd.
        /// </summary>
        private static string _class = MethodBase.GetCurrentMethod().DeclaringType?.Name;
        /// <summary>
        /// Disabled bit of userAccountControl. Added to NORMAL_ACCOUNT it gives 514, the value both
        /// DisableUserAccount overloads write.
        /// </summary>
        private const int ADS_UF_ACCOUNTDISABLE = 0x0002;
        /// <summary>
        /// Normal account flag of userAccountControl (0x200). EnableUserAccount writes this value
        /// on its own.
        /// </summary>
        private const int NORMAL_ACCOUNT = 512;

        /// <summary>
        /// Prefix of every bound path: each path is this value, a slash and a DN.
        /// </summary>
        private String LdapServerPath;
        private String ServiceUserName;
        private String ServiceUserPassword;
        /// <summary>
        /// Attribute name that the long-id lookups search as name=ADAM-&lt;id&gt; and that
        /// GetUserAnchorAttribute reads back.
        /// </summary>
        private String AdAnchorAttribute;

        /// <summary>
        /// A failure to read the settings or decrypt the service account is logged and thrown, so no
        /// object is made without its credentials.
        /// </summary>
        public LocalAd(string adAnchorAttribute)
            {
            try
                {
                var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

                LdapServerPath = ConfigurationManager.AppSettings["Ldap.Server"];

                // The machine name is the first argument to Encryption.Decrypt for both the user
                // setting and the password setting.
                ServiceUserName = Encryption.Decrypt(System.Environment.MachineName, ConfigurationManager.AppSettings["Ldap.User"]);
                // A name like .\svc is rewritten to the process's domain, e.g. CORP\svc when
                // Environment.UserDomainName is CORP. Replace changes every .\ in the string, not
                // only the first.
                if (ServiceUserName.StartsWith(".\\"))
                    ServiceUserName = ServiceUserName.Replace(".\\", Environment.UserDomainName + "\\");

                ServiceUserPassword = Encryption.Decrypt(System.Environment.MachineName, ConfigurationManager.AppSettings["Ldap.User.Password"]);

                // Kept exactly as given, because it is used both as a filter attribute name and as
                // a property key.
                AdAnchorAttribute = adAnchorAttribute;
                }
            catch (Exception ex)
                {
                var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

                Logging.WriteException(method, ex, "Exception in LocalAd() constructor");
                throw;
                }
            }

        /// <summary>
        /// Makes sure every OU in a DN exists, creating missing ones from the domain root down.
        /// Example: OU=B,OU=A,DC=x,DC=y keeps DC=x,DC=y and reverses the OU parts to A then B. It
        /// checks OU=A,DC=x,DC=y and adds A under DC=x,DC=y if absent, then does the same for
        /// OU=B,OU=A,DC=x,DC=y. Parts starting with neither OU nor DC are dropped. Returns true
        /// once all levels exist. Returns false, after logging, for a path without a comma, an
        /// empty level name or any exception; levels made before a failure stay.
        /// </summary>
        public bool CreateOuLevels(string ouPath)
            {
            try
                {
                var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

                // A null, empty or single-part path such as OU=A is refused here.
                if (!string.IsNullOrEmpty(ouPath) && ouPath.Contains(","))
                    {
                    var levels = ouPath.Split(',').ToList();
                    // ToUpper makes the OU and DC prefix check case-insensitive. A part with a
                    // space after its comma fails both checks and is dropped.
                    var ouLevels = levels.Where(p => p.ToUpper().StartsWith("OU")).ToList();
                    var dcLevels = levels.Where(p => p.ToUpper().StartsWith("DC")).ToList();
                    // Parents must exist before children can be added under them, so the OUs run
                    // from the one nearest the DC parts outward.
                    ouLevels.Reverse();
                    var ldap = string.Join(",", dcLevels);
                    foreach (var level in ouLevels)
                        {
                        // DN of the parent level, taken before this level is put in front of ldap.
                        var current = ldap;
                        ldap = level + "," + ldap;
                        // Existence is decided by a search, so an OU that search cannot see is
                        // treated as missing and added.
                        DirectoryEntry ou = GetOuByDn(ldap);
                        if (ou == null)
                            {
                            var path = LdapServerPath + "/" + current;
                            Logging.WriteInformation(method, "Connecting to " + path + " as " + ServiceUserName);
                            // The parent is bound with the service account, so the new OU is
                            // created under that account's rights, not under the process identity
                            // the search used.
                            DirectoryEntry parent = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);
                            if (parent != null)
                                {
                                // An empty name from Common.GetEntryName ends the whole call with
                                // false.
                                var name = Common.GetEntryName(level);
                                if (!string.IsNullOrEmpty(name))
                                    {
                                    Logging.WriteInformation(method, "   Creating OU '" + name + "' in '" + Common.Simplify(parent.Path) + "'");
                                    // The new entry's RDN is OU= plus the name and its schema
                                    // class is organizationalUnit. Nothing reaches the server
                                    // until CommitChanges.
                                    ou = parent.Children.Add("OU=" + name, "OrganizationalUnit");
                                    ou.Properties["objectClass"].Value = "organizationalUnit";
                                    ou.CommitChanges();
                                    }
                                else
                                    {
                                    Logging.WriteError(method, "Can't create OU with empty name");
                                    return false;
                                    }
                                }
                            }
                        }
                    }
                else
                    {
                    Logging.WriteError(method, "Can't create OU '" + ouPath + "'");
                    return false;
                    }
                }
            catch (Exception ex)
                {
                var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

                Logging.WriteException(method, ex, "Unexpected Error");
                return false;
                }

            return true;
            }

        /// <summary>
        /// Returns a bound entry for the OU if a search finds that DN, else null. The searcher's root
        /// is the default entry, so it searches the default domain of the process.
        /// </summary>
        public DirectoryEntry GetOuByDn(string ouDn)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            string[] propertiesToLoad = { "distinguishedName" };
            // The DN is escaped so characters such as ( or * in it match literally instead of
            // changing the filter's structure.
            DirectorySearcher ouSearcher = new DirectorySearcher(new DirectoryEntry(), "(distinguishedName=" + EscapeLdapFilterValue(ouDn) + ")", propertiesToLoad);
            ouSearcher.PageSize = 1000;

            var ou = ouSearcher.FindOne();
            if (ou != null)
                {
                // The DN is read from the search result, so the bound entry uses the form stored
                // on the server rather than the caller's spelling.
                var ldap = ou.Properties["distinguishedName"][0].ToString();
                DirectoryEntry userOu = new DirectoryEntry(LdapServerPath + "/" + ldap, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                if (userOu != null)
                    return userOu;
                }

            return null;
            }

        /// <summary>
        /// Escapes the characters that are special in an LDAP filter value as a backslash plus two
        /// hex digits. For example, A(1)* becomes A\281\29\2a. Null or empty input is returned
        /// unchanged. Commas and equals signs pass through, since they carry no meaning inside a
        /// filter value.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
            {
            if (string.IsNullOrEmpty(value))
                return value;

            var escaped = new StringBuilder();
            foreach (var character in value)
                {
                switch (character)
                    {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(character);
                        break;
                    }
                }
            return escaped.ToString();
            }

        /// <summary>
        /// Retrieves user's immutableId 
        /// </summary>
        /// <param name="sAMAccountName"></param>
        /// <returns></returns>
        public string GetUserAnchorAttribute(string sAMAccountName)
            {
            // Stays empty when GetUser finds no account. Otherwise the value of the attribute
            // named by AdAnchorAttribute is returned as text.
            string result = "";
            var userDe = GetUser(sAMAccountName);
            if (userDe != null)
                {
                result = userDe.Properties[AdAnchorAttribute].Value.ToString();
                }
            return result;
            }

        /// <summary>
        /// Binds straight to the DN without a search. A DirectoryEntry binds lazily, so a DN that
        /// does not exist only fails when the entry is first read or written.
        /// </summary>
        public DirectoryEntry GetUserByDn(string distinguishedName)
            {
            DirectoryEntry userDe = new DirectoryEntry(LdapServerPath + "/" + distinguishedName, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);
            if (userDe != null)
                return userDe;

            return null;
            }

        public DirectoryEntry GetUserByAnchorAttribute(long simsidImmutableId)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            // immutableId=ADAM-1016267976
            string[] propertiesToLoad = { "distinguishedName" };
            // The filter puts the fixed prefix ADAM- before the id; e.g. attribute x and id 42
            // give (x=ADAM-42). A long formats as digits with an optional minus sign, so nothing
            // is escaped. The first match is bound with the service account; otherwise null is
            // returned.
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), string.Format("({0}=ADAM-{1})", AdAnchorAttribute, simsidImmutableId), propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
                {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                DirectoryEntry userDe = new DirectoryEntry(LdapServerPath + "/" + ldap, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);
                if (userDe != null)
                    return userDe;
                }

            return null;
            }

        public DirectoryEntry GetUser(string sAMAccountName)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            string[] propertiesToLoad = { "distinguishedName" };
            // The name goes through Common.StripInvalidAdCharacters before entering the filter.
            // The filter names no object class, so the first object of any class with that
            // sAMAccountName is returned.
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), "(sAMAccountName=" + Common.StripInvalidAdCharacters(sAMAccountName) + ")", propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
                {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                DirectoryEntry userDe = new DirectoryEntry(LdapServerPath + "/" + ldap, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);
                if (userDe != null)
                    return userDe;
                }

            return null;
            }

        /// <summary>
        /// Needs both the sAMAccountName and displayName keys; otherwise it returns null without
        /// changing anything. It removes sAMAccountName from the caller's dictionary, so the caller
        /// sees that key gone afterwards. displayName stays and is written in the attribute loop.
        /// Returns null when CreateOuLevels fails. Exceptions from creating the entry are not
        /// caught here and reach the caller.
        /// </summary>
        public DirectoryEntry CreateUser(string userOuPath, string userPassword, Dictionary<string, string> properties)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            if (properties.ContainsKey("sAMAccountName") && properties.ContainsKey("displayName"))
                {
                var userName = Common.StripInvalidAdCharacters(properties["sAMAccountName"]);
                properties.Remove("sAMAccountName");
                if (CreateOuLevels(userOuPath))
                    {
                    var path = LdapServerPath + "/" + userOuPath;
                    // The OU is bound at the caller's DN only after CreateOuLevels has returned
                    // true for it.
                    DirectoryEntry userOu = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);
                    Logging.WriteInformation(method, "   Creating User '" + userName + "' in '" + Common.Simplify(userOu.Path) + "'");
                    // CN and sAMAccountName are both the stripped name. The object is committed
                    // first so that the password and enable steps can find it on the server.
                    DirectoryEntry user = userOu.Children.Add("CN=" + userName, "User");
                    user.Properties["objectClass"].Value = "user";
                    user.Properties["sAMAccountName"].Value = userName;
                    user.CommitChanges();

                    // Reloads the attributes the server filled in when it created the object.
                    user.RefreshCache();
                    // Set password
                    bool passwordSet;
                    // SetUserPassword and EnableUserAccount each find the account again by
                    // sAMAccountName, so they depend on the new object already being visible to
                    // that search. Without a given password, a random one from
                    // GenerateRandomPassword is set and is not returned to the caller.
                    if (!string.IsNullOrEmpty(userPassword))
                        passwordSet = SetUserPassword(userName, userPassword);
                    else
                        passwordSet = SetUserPassword(userName, GenerateRandomPassword());


                    // Enable account, only once it has its password
                    if (passwordSet)
                        EnableUserAccount(userName);

                    // Set the rest of the Properties
                    foreach (var prop in properties)
                        {
                        try
                            {
                            // Each attribute is committed on its own, so a rejected one is logged
                            // and the rest are still written. RefreshCache in finally reloads from
                            // the server, dropping a failed value from the cache before the next
                            // attribute.
                            user.Properties[prop.Key].Value = prop.Value;
                            user.CommitChanges();
                            }
                        catch (Exception ex)
                            {
                            Logging.WriteException(method, ex, "Exception setting attribute '" + prop.Key + "' for " + userName);
                            }
                        finally
                            {
                            user.RefreshCache();
                            }
                        }

                    // The user is returned even when the password was not set; in that case the
                    // account was not enabled.
                    return user;
                    }
                else
                    Logging.WriteError(method, "Unable to create OU levels for " + userName + " in " + Common.Simplify(userOuPath));
                }
            return null;
            }

        /// <summary>
        /// Finds the account by anchor id, then sets a new sAMAccountName, the other given
        /// attributes and a new CN, in that order. sAMAccountName is removed from the caller's
        /// dictionary. Returns null if that key is missing or no account matches.
        /// </summary>
        public DirectoryEntry RenameUser(long simsIdImmutableId, Dictionary<string, string> properties)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            if (properties.ContainsKey("sAMAccountName"))
                {
                var userName = Common.StripInvalidAdCharacters(properties["sAMAccountName"]);
                properties.Remove("sAMAccountName");

                var user = GetUserByAnchorAttribute(simsIdImmutableId);
                if (user != null)
                    {
                    // The new sAMAccountName is committed before the other attributes, so it stays
                    // even if some of them fail.
                    user.Properties["sAMAccountName"].Value = userName;
                    user.CommitChanges();
                    user.RefreshCache();

                    foreach (var prop in properties)
                        {
                        try
                            {
                            user.Properties[prop.Key].Value = prop.Value;
                            user.CommitChanges();
                            }
                        catch (Exception ex)
                            {
                            Logging.WriteException(method, ex, "Exception setting attribute '" + prop.Key + "' for " + userName);
                            }
                        finally
                            {
                            user.RefreshCache();
                            }
                        }
                    // Rename
                    user.Rename("CN=" + userName);
                    // Rename changes only the RDN, so the account stays in its OU, with a CN equal
                    // to the new stripped sAMAccountName.
                    user.CommitChanges();
                    user.RefreshCache();
                    return user;
                    }
                }

            return null;
            }

        /// <summary>
        /// The destination must be an existing OU DN: it is looked up with GetOuByDn and never
        /// created. Returns null when either the OU or the account for the anchor id is not found;
        /// otherwise returns the moved entry.
        /// </summary>
        public DirectoryEntry MoveUser(long simsIdImmutableId, string destination)
            {
            // Move
            var newOu = GetOuByDn(destination);
            var user = GetUserByAnchorAttribute(simsIdImmutableId);

            if (newOu != null && user != null)
                {
                user.MoveTo(newOu);
                newOu.CommitChanges();
                user.CommitChanges();
                user.RefreshCache();

                return user;
                }
            return null;
            }

        private string GenerateRandomPassword()
            {
            // Ten characters, at least two of them non-alphanumeric.
            return Membership.GeneratePassword(length: 10, numberOfNonAlphanumericCharacters: 2);
            }

        /// <summary>
        /// Writes each non-empty value to the account found by sAMAccountName, one committed
        /// attribute at a time. A null or empty value is skipped, so this method cannot clear an
        /// attribute. Nothing happens when no account matches, and a failed attribute is logged
        /// without stopping the rest.
        /// </summary>
        public void UpdateUserProperties(string sAMAccountName, Dictionary<string, string> userProperties)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            string[] propertiesToLoad = { "distinguishedName" };
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), "(sAMAccountName=" + Common.StripInvalidAdCharacters(sAMAccountName) + ")", propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
                {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                var path = LdapServerPath + "/" + ldap;
                DirectoryEntry userDe = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                // Set the rest of the Properties
                foreach (var prop in userProperties)
                    {
                    if (!string.IsNullOrEmpty(prop.Value))
                        {
                        try
                            {
                            userDe.Properties[prop.Key].Value = prop.Value;
                            userDe.CommitChanges();
                            }
                        catch (Exception ex)
                            {
                            Logging.WriteException(method, ex, "Exception setting attribute '" + prop.Key + "' for " + sAMAccountName);
                            }
                        finally
                            {
                            userDe.RefreshCache();
                            }
                        }
                    }
                }
            }

        public void EnableUserAccount(string sAMAccountName)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            string[] propertiesToLoad = { "distinguishedName" };
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), "(sAMAccountName=" + Common.StripInvalidAdCharacters(sAMAccountName) + ")", propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
                {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                var path = LdapServerPath + "/" + ldap;
                DirectoryEntry userDe = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                try
                    {
                    // Writing 512 replaces the whole userAccountControl value, so it clears the
                    // disabled bit along with every other flag the account had.
                    userDe.Properties["userAccountControl"].Value = NORMAL_ACCOUNT.ToString();
                    userDe.CommitChanges();
                    }
                catch (Exception ex)
                    {
                    Logging.WriteException(method, ex, "Exception setting attribute 'userAccountControl' for " + sAMAccountName);
                    }
                finally
                    {
                    userDe.RefreshCache();
                    }
                }
            }

        /// <summary>
        /// Finds the account by anchor id. sAMAccountName is loaded only to name the account in the
        /// log message.
        /// </summary>
        public void DisableUserAccount(long simsidImmutableId)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            string[] propertiesToLoad = { "distinguishedName", "sAMAccountName" };
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), string.Format("({0}=ADAM-{1})", AdAnchorAttribute, simsidImmutableId), propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
            {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                var sAMAccountName = user.Properties["sAMAccountName"][0].ToString();
                var path = LdapServerPath + "/" + ldap;
                DirectoryEntry userDe = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                try
                {
                    // 512 + 2 = 514, a normal account with the disabled bit set. Like
                    // EnableUserAccount, this replaces every other flag.
                    userDe.Properties["userAccountControl"].Value = (NORMAL_ACCOUNT + ADS_UF_ACCOUNTDISABLE).ToString(); //514;
                    userDe.CommitChanges();
                }
                catch (Exception ex)
                {
                    Logging.WriteException(method, ex, "Exception setting attribute 'userAccountControl' for " + sAMAccountName);
                }
                finally
                {
                    userDe.RefreshCache();
                }
            }
           
        }

        /// <summary>
        /// Does the same as the id overload, but finds the account by its stripped sAMAccountName.
        /// </summary>
        public void DisableUserAccount(string sAMAccountName)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            string[] propertiesToLoad = { "distinguishedName" };
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), "(sAMAccountName=" + Common.StripInvalidAdCharacters(sAMAccountName) + ")", propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
                {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                var path = LdapServerPath + "/" + ldap;
                DirectoryEntry userDe = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                try
                    {
                    userDe.Properties["userAccountControl"].Value = (NORMAL_ACCOUNT + ADS_UF_ACCOUNTDISABLE).ToString(); 
                    userDe.CommitChanges();
                    }
                catch (Exception ex)
                    {
                    Logging.WriteException(method, ex, "Exception setting attribute 'userAccountControl' for " + sAMAccountName);
                    }
                finally
                    {
                    userDe.RefreshCache();
                    }
                }
            }

        /// <summary>
        /// Goes through ADSI SetPassword, which needs a secure bind or Kerberos. Returns false when
        /// the account is not found or the password is not set; a failed set is logged.
        /// </summary>
        private bool SetUserPassword(string sAMAccountName, string userPassword)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            string[] propertiesToLoad = { "distinguishedName" };
            DirectorySearcher userSearch = new DirectorySearcher(new DirectoryEntry(), "(sAMAccountName=" + Common.StripInvalidAdCharacters(sAMAccountName) + ")", propertiesToLoad);
            userSearch.PageSize = 1000;
            var user = userSearch.FindOne();
            if (user != null)
                {
                var ldap = user.Properties["distinguishedName"][0].ToString();
                var path = LdapServerPath + "/" + ldap;
                DirectoryEntry userDe = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                try
                    {
                    // true is returned only if SetPassword and the commit both succeed. The
                    // finally block still refreshes the cache before the method returns.
                    userDe.Invoke("SetPassword", new object[] { userPassword });
                    userDe.CommitChanges();
                    return true;
                    }
                catch (Exception ex)
                    {
                    Logging.WriteException(method, ex, "Exception setting password for " + sAMAccountName);
                    }
                finally
                    {
                    userDe.RefreshCache();
                    }
                }
            return false;
            }

        /// <summary>
        /// Compares each memberOf value with groupName, ignoring case under the current culture, so
        /// groupName must be a full DN to match. AddUsersToGroup passes the group path after
        /// Common.RemoveServerPath. Returns false when the attribute has no values.
        /// </summary>
        public bool UserIsMemberOf(DirectoryEntry user, string groupName)
            {
            bool result = false;

            PropertyValueCollection memberOf = user.Properties["memberOf"];
            if (memberOf != null)
                {
                for (int i = 0; i < memberOf.Count; i++)
                    {
                    String dn = (String)memberOf[i];
                    if (dn.Equals(groupName, StringComparison.CurrentCultureIgnoreCase))
                        {
                        result = true;
                        break;
                        }
                    }
                }

            return result;
            }

        public DirectoryEntry GetGroup(string groupName)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            string[] propertiesToLoad = { "distinguishedName" };
            // Uses the same sAMAccountName filter as GetUser, with no object class, so the first
            // object of any class with that name is returned; null is returned when nothing
            // matches.
            DirectorySearcher groupSearch = new DirectorySearcher(new DirectoryEntry(), "(sAMAccountName=" + Common.StripInvalidAdCharacters(groupName) + ")", propertiesToLoad);
            groupSearch.PageSize = 1000;
            var group = groupSearch.FindOne();
            if (group != null)
                {
                var ldap = group.Properties["distinguishedName"][0].ToString();
                var path = LdapServerPath + "/" + ldap;
                DirectoryEntry groupDe = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);

                if (groupDe != null)
                    return groupDe;
                }

            return null;
            }

        /// <summary>
        /// CN and sAMAccountName use the stripped name, while displayName keeps groupName as given.
        /// Returns null, after logging, when CreateOuLevels fails or the stripped name is empty.
        /// Errors from the commit are not caught here.
        /// </summary>
        public DirectoryEntry CreateGroup(string groupOuPath, string groupName, string description)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";

            var name = Common.StripInvalidAdCharacters(groupName);
            if (CreateOuLevels(groupOuPath))
                {
                var path = LdapServerPath + "/" + groupOuPath;
                DirectoryEntry groupsOu = new DirectoryEntry(path, ServiceUserName, ServiceUserPassword, AuthenticationTypes.ServerBind);
                if (groupsOu != null)
                    {
                    if (!string.IsNullOrEmpty(name))
                        {
                        Logging.WriteInformation(method, "   Creating Group '" + name + "' in '" + Common.Simplify(groupsOu.Path) + "'");
                        DirectoryEntry group = groupsOu.Children.Add("CN=" + name, "Group");
                        group.Properties["objectClass"].Value = "group";
                        group.Properties["sAMAccountName"].Value = name;
                        group.Properties["displayName"].Value = groupName;
                        group.Properties["description"].Value = description;
                        group.CommitChanges();

                        return group;
                        }
                    else
                        Logging.WriteError(method, "Unable to create group " + name + " in " + Common.Simplify(groupsOu.Path));
                    return null;
                    }
                }
            else
                Logging.WriteError(method, "Unable to create OU levels for " + name + " in " + Common.Simplify(groupOuPath));

            return null;
            }

        /// <summary>
        /// Adds each named user's DN to the group's member attribute and returns how many were
        /// added. Names with no account, and users whose memberOf already holds the group DN, are
        /// skipped and not counted. An exception for one name is logged and the loop moves on.
        /// </summary>
        public int AddUsersToGroup(DirectoryEntry group, List<string> membersToAdd)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            int count = 0;
            foreach (var member in membersToAdd)
                {
                try
                    {
                    var user = GetUser(member);
                    if (user != null)
                        {
                        // Check group members first
                        if (!UserIsMemberOf(user, Common.RemoveServerPath(group.Path)))
                            {
                            // The stored value is the user's DN, that is, its path without the
                            // server part.
                            group.Properties["member"].Add(Common.RemoveServerPath(user.Path));
                            group.CommitChanges();
                            // Refreshing the group after each commit keeps its cached member list
                            // current for the next name.
                            group.RefreshCache();
                            user.CommitChanges();
                            user.RefreshCache();
                            Logging.WriteInformation(method, "    User '" + member + "' added to group '" + Common.GetCn(group.Path) + "'");
                            count++;
                            }
                        }
                    }
                catch (Exception ex)
                    {
                    Logging.WriteException(method, ex, null);
                    }
                }

            return count;
            }

        /// <summary>
        /// Removes each named user's DN from the group's member attribute, committing once per
        /// user. The count includes every found user whose removal and commits raised no exception.
        /// Names with no account are skipped, and errors are logged per name.
        /// </summary>
        public int RemoveUsersFromGroup(DirectoryEntry group, List<string> membersToRemove)
            {
            var method = _product + "." + _class + "." + MethodBase.GetCurrentMethod().Name + "()";
            int count = 0;

            PropertyValueCollection GroupMembers = group.Properties["member"];

            foreach (var member in membersToRemove)
                {
                try
                    {
                    var user = GetUser(member);
                    if (user != null)
                        {
                        // The value removed is the user's DN, taken from its path without the
                        // server part.
                        group.Properties["member"].Remove(Common.RemoveServerPath(user.Path));
                        group.CommitChanges();
                        group.RefreshCache();
                        user.CommitChanges();
                        user.RefreshCache();
                        count++;
                        }
                    }
                catch (Exception ex)
                    {
                    Logging.WriteException(method, ex, null);
                    }
                }

            return count;
            }
        }
}
