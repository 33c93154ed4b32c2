/*
 * Keeps Active Directory users and groups in step with a remote change feed. Run reads the last
 * sequence and the anchor attribute name from the registry, then fetches changes and the details
 * of each user or group over HTTP with a client-credentials token. Each response body is decrypted
 * with the lower-cased organisation id. LocalAd then creates, updates, moves, disables or regroups
 * the directory entries. After each change, ADAM- environment variables are set and the configured
 * scripts run. _anchorAttribute must be loaded before any LocalAd is built, and the two caches
 * avoid repeat fetches for as long as the instance lives.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using ActiveDirectory.Core.Enities;
using ActiveDirectory.Core.Enums;
using ActiveDirectory.Core.Helpers;
using IdentityModel.Client;
using Newtonsoft.Json;
using Environment = System.Environment;

namespace ActiveDirectory.Core
{
	public class Engine : IDisposable
	{
		/// <summary>
		/// The first comma-separated part of the assembly's full name, which is its simple name;
		/// together with _class it builds log keys such as "&lt;name&gt;.Engine.Run()".
		/// </summary>
		private static string _product = Assembly.GetExecutingAssembly().FullName.Split(',')[0];
		private static string _class = MethodBase.GetCurrentMethod().DeclaringType?.Name;

		/// <summary>
		/// Details fetched by external id, with keys compared case-insensitively and kept for the
		/// life of the instance. Cached objects are shared, so changes made to them (a group name
		/// prefix, a filtered MemberOf) are seen by every later caller.
		/// </summary>
		private Dictionary<string, ChangedGroupDetails> _cachedGroups = new Dictionary<string, ChangedGroupDetails>(StringComparer.InvariantCultureIgnoreCase);
		private Dictionary<string, ChangedUserDetails> _cachedUsers = new Dictionary<string, ChangedUserDetails>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Replaced from the registry at the start of Run and of each testing method; every LocalAd
		/// is built with this value, so it must be loaded first.
		/// </summary>
		private string _anchorAttribute = Constants.DefaultAnchorAttribute;

		public Engine()
		{
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// A manual run against fixed test OUs: it ensures an OU chain exists, creates the user
		/// only if GetUser finds none, updates two properties, then ensures two groups exist and
		/// adds the user to each. Any exception is logged rather than thrown.
		/// </summary>
		public void DeveloperTesting1()
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			try
			{
				long sequence = Helpers.Registry.GetSequence();
				_anchorAttribute = Helpers.Registry.GetAnchorAttribute();

				LocalAd ad = new LocalAd(_anchorAttribute);
				bool bOuCreated = ad.CreateOuLevels("OU=School 99,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example");

				Dictionary<string, string> ocsValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				DirectoryEntry deUser = ad.GetUser("jdoe");
				if (deUser == null)
				{
					ocsValues.Add("userPrincipalName", "jdoe@testlab.example");
					ocsValues.Add("displayName", "John Doe");
					ocsValues.Add("sAMAccountName", "jdoe");
					ocsValues.Add("comment", "Created by SIMS ID");
					ocsValues.Add(_anchorAttribute, "ADAM-1234567890");
					// The user is created with the anchor value set, so later lookups by anchor
					// find it.
					deUser = ad.CreateUser("OU=Users,OU=School1,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example", "<password>", ocsValues);
				}

				ocsValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				ocsValues.Add("displayName", "John Doe (Changed)");
				ocsValues.Add("pager", "1234");
				ad.UpdateUserProperties("jdoe", ocsValues);

				DirectoryEntry deGroup = ad.GetGroup("Test Group 1");
				if (deGroup == null)
				{
					deGroup = ad.CreateGroup("OU=Groups2,OU=School1,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example", "Test Group 1", "Test Group 1 description");
				}

				if (deGroup != null && deUser != null)
				{
					List<string> lstMembers = new List<string>();
					lstMembers.Add("jdoe");
					ad.AddUsersToGroup(deGroup, lstMembers);
				}

				deGroup = ad.GetGroup("Test Group 2");
				if (deGroup == null)
				{
					deGroup = ad.CreateGroup("OU=Groups2,OU=School1,OU=Unit Test,OU=DevTesting,DC=testlab,DC=example", "Test Group 2", "Test Group 2 description");
				}

				if (deGroup != null && deUser != null)
				{
					List<string> lstMembers = new List<string>();
					lstMembers.Add("jdoe");
					ad.AddUsersToGroup(deGroup, lstMembers);
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(logKey, ex);
			}
		}

		/// <summary>
		/// Fetches one fixed group and runs the non-delete group actions on it, as Run would for a
		/// group change.
		/// </summary>
		public void DeveloperTesting2()
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			try
			{
				long sequence = Helpers.Registry.GetSequence();
				_anchorAttribute = Helpers.Registry.GetAnchorAttribute();

				(ChangedGroupDetails groupDetails, bool bResult) = GetGroup("6a0efdb4-cd50-4e5e-9b15-41d86fe6043a");
				if (bResult)
				{
					RunGroupAdActions(groupDetails, "U", "GM");
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(logKey, ex);
			}
		}

		/// <summary>
		/// Finds a user by anchor, renames it, moves it to a fixed OU and disables it; each step
		/// runs only if the one before returned an entry. This method has no try/catch, so failures
		/// reach the caller.
		/// </summary>
		public void DeveloperTesting3()
		{
			_anchorAttribute = Helpers.Registry.GetAnchorAttribute();

			long employeeId = 20573;

			LocalAd ad = new LocalAd(_anchorAttribute);
			DirectoryEntry de = ad.GetUserByAnchorAttribute(employeeId);
			if (de != null)
			{
				Debug.WriteLine("Found " + Helpers.Common.Simplify(de.Path));

				Dictionary<string, string> rename = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				rename.Add("sAMAccountName", "Jane.Smith.X");

				DirectoryEntry de2 = ad.RenameUser(employeeId, rename);
				if (de2 != null)
				{
					Debug.WriteLine("Renamed to " + Helpers.Common.Simplify(de2.Path));

					DirectoryEntry de3 = ad.MoveUser(employeeId, "OU=Disabled,OU=Users,OU=ADP-TEST,OU=Schools,OU=DevTesting,DC=testlab,DC=example");
					if (de3 != null)
					{
						Debug.WriteLine("Moved to " + Helpers.Common.Simplify(de3.Path));

						// The account name is read from the moved entry, because the rename just
						// changed it.
						ad.DisableUserAccount(de3.Properties["sAMAccountName"].Value.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Returns true even when fetching changes fails; failures show only in the log.
		/// </summary>
		public bool Run()
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			Logging.WriteInformation(logKey, "Started @ " + DateTime.Now.ToString("HH:mm:ss"));

			long sequence = Helpers.Registry.GetSequence();

			_anchorAttribute = Helpers.Registry.GetAnchorAttribute();

			(Changes changes, bool bResult) = GetChanges(sequence);
			// A failed fetch leaves the stored sequence as it is, so the next run asks for the
			// same changes again. A 204 reply gives bResult true with null changes and logs "No
			// Changes".
			if (bResult)
			{
				if (changes != null)
				{
					#region Users

					if (changes.ChangedUsers != null)
					{
						long userCount = changes.ChangedUsers.Count;
						Logging.WriteInformation(logKey, $"Found {userCount} Changed Users");

						long userIndex = 0;
						foreach (ChangedUser changedUser in changes.ChangedUsers)
						{
							userIndex++;

							Logging.WriteInformation(logKey, $" Processing User Change #{changedUser.Sequence} [{userIndex} of {userCount}]");

							try
							{
								// A null result (an empty id or a 204 reply) skips this change
								// quietly. An exception in one change is logged, and the loop goes
								// on to the next.
								ChangedUserDetails userDetails = GetUserDetails(changedUser.ExternalIdentifier);
								if (userDetails != null)
								{
									// The values returned here become ADAM-<attribute> variables.
									// A delete returns an empty set, so its scripts see only the
									// action and the change.
									Dictionary<string, string> adValues = RunUserAdActions(userDetails, changedUser.Action, changedUser.ChangeType);

									// Environment variables are set on this process; those of the
									// earlier change are cleared first, so scripts see only this
									// user's values.
									ClearScriptVariables();
									System.Environment.SetEnvironmentVariable("ADAM-action", changedUser.Action);
									System.Environment.SetEnvironmentVariable("ADAM-change", changedUser.ChangeType);
									foreach (KeyValuePair<string, string> KVP in adValues)
									{
										System.Environment.SetEnvironmentVariable("ADAM-" + KVP.Key, KVP.Value);
									}

									RunUserScripts(userDetails.sAMAccountName);
								}
							}
							catch (Exception ex)
							{
								Logging.WriteException(logKey, ex);
							}
						}
					}
					#endregion

					#region Groups

					if (changes.ChangedGroups != null)
					{
						long groupCount = changes.ChangedGroups.Count;
						Logging.WriteInformation(logKey, $"Found {groupCount} Changed Groups");

						long groupIndex = 0;
						foreach (ChangedGroup changedGroup in changes.ChangedGroups)
						{
							groupIndex++;

							Logging.WriteInformation(logKey, $" Processing Group Change #{changedGroup.Sequence} [{groupIndex} of {groupCount}]");

							try
							{
								ChangedGroupDetails groupDetails = GetGroupDetails(changedGroup.ExternalIdentifier);
								if (groupDetails != null)
								{
									// Details come from the cache, where GetGroupDetails has
									// already applied SafeGroupName, so calling it again finds the
									// code already in the name and adds no second prefix.
									groupDetails.GroupName = SafeGroupName(groupDetails.GroupName, groupDetails.CompanyCode);

									RunGroupAdActions(groupDetails, changedGroup.Action, changedGroup.ChangeType);

									ClearScriptVariables();
									System.Environment.SetEnvironmentVariable("ADAM-action", changedGroup.Action);
									System.Environment.SetEnvironmentVariable("ADAM-change", changedGroup.ChangeType);
									System.Environment.SetEnvironmentVariable("ADAM-company", groupDetails.CompanyCode);

									RunGroupScripts(groupDetails.GroupName);
								}
							}
							catch (Exception ex)
							{
								Logging.WriteException(logKey, ex);
							}
						}
					}
					#endregion

					// The next sequence is stored after all items, including any that failed and
					// were only logged. With SequenceNumber 41, the next run asks for changes from
					// 42.
					Helpers.Registry.SetSequence(changes.SequenceNumber + 1);
				}
				else
				{
					Logging.WriteInformation(logKey, "No Changes");
				}
			}

			Logging.WriteInformation(logKey, "Finished @ " + DateTime.Now.ToString("HH:mm:ss"));
			return true;
		}

		/// <summary>
		/// For a delete, the account is disabled and moved to its mapped OU but never removed.
		/// Every other action goes through CreateOrUpdateUser with group membership included.
		/// </summary>
		private Dictionary<string, string> RunUserAdActions(ChangedUserDetails user, string actionType, string changeType)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			Logging.WriteInformation(logKey, $"Performing AD Actions for {user.UserType} '{user.sAMAccountName}' Action: {actionType} Change: {changeType}", JsonConvert.SerializeObject(user, Newtonsoft.Json.Formatting.Indented));

			ActionType action = EnumConvertor.DecodeActionType(actionType);
			ChangeType change = EnumConvertor.DecodeChangeType(changeType);

			LocalAd ad = new LocalAd(_anchorAttribute);

			if (action == ActionType.Delete)
			{
				Dictionary<string, string> adValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

				// long.Parse throws if EmployeeId is not numeric. The exception ends this change
				// and is logged by Run.
				long employeeId = long.Parse(user.EmployeeId);

				// Disable account
				ad.DisableUserAccount(employeeId);

				// Is the user in the correct OU; a user with no account has nothing to move
				DirectoryEntry de = ad.GetUserByAnchorAttribute(employeeId);
				if (de == null)
				{
					return adValues;
				}

				// The OU parts of the current path and of the mapping are compared. A move happens
				// only when they differ, and CreateOrUpdateUser uses the same test.
				string currentOu = Helpers.Common.GetOuOnly(de.Path);
				string requiredOu = Helpers.Common.GetOuOnly(user.OuMapping);
				if (!currentOu.Equals(requiredOu))
				{
					// Move to correct OU
					ad.CreateOuLevels(user.OuMapping);
					ad.MoveUser(employeeId, user.OuMapping);
				}

				return adValues;
			}

			return CreateOrUpdateUser(ad, user, true);
		}

		/// <summary>
		/// Returns the attribute set it built, whether or not a write took place. The account is
		/// found by its anchor value, not by its name. If the account name differs from the one
		/// supplied, it is renamed unless another account holds that name. If an existing account's
		/// OU differs from the mapping, it is moved. Then the account is created or updated.
		/// includeGroups is false when called from group processing, so a user's own groups are not
		/// walked again from there.
		/// </summary>
		private Dictionary<string, string> CreateOrUpdateUser(LocalAd ad, ChangedUserDetails user, bool includeGroups)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			Dictionary<string, string> adValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			bool bExists = false;

			long employeeId = long.Parse(user.EmployeeId);

			DirectoryEntry de = ad.GetUserByAnchorAttribute(employeeId);
			// These two seed values apply only to a new account; an existing one gets its name
			// through RenameUser.
			if (de == null)
			{
				adValues.Add("comment", "Created by SIMS ID");
				adValues.Add("sAMAccountName", user.sAMAccountName);

				// An account that already has the wanted sAMAccountName but no matching anchor
				// blocks creation. bExists then stops every write below.
				DirectoryEntry deClash = ad.GetUser(user.sAMAccountName);
				if (deClash != null)
				{
					bExists = true;

					Logging.WriteError(logKey, $"Could not create user {user.sAMAccountName} as there is a clash with {Common.Simplify(deClash.Path)}");
				}
			}

			if (de != null)
			{
				// Read by index 0, so an entry without sAMAccountName would throw here.
				string currentAccountName = de.Properties["sAMAccountName"][0].ToString();
				if (!currentAccountName.Equals(user.sAMAccountName))
				{
					// Match - check for clash
					DirectoryEntry de2 = ad.GetUser(user.sAMAccountName);
					if (de2 == null)
					{
						// Rename
						Dictionary<string, string> accountName = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
						accountName.Add("sAMAccountName", user.sAMAccountName);

						Logging.WriteInformation(logKey, $"Renaming User {currentAccountName} to {user.sAMAccountName}");

						// The entry is looked up again by anchor after the rename, so later steps
						// use its new path.
						de = ad.RenameUser(employeeId, accountName);
						de = ad.GetUserByAnchorAttribute(employeeId);
					}
					else
					{
						Logging.WriteError(logKey, $"Could not rename user {Common.Simplify(de.Path)} as there is a clash with {Common.Simplify(de2.Path)}");
						bExists = true;
					}
				}

				// Skipped after a rename clash, so the account stays in its old OU and its
				// attributes are left unchanged.
				if (!bExists)
				{
					string currentOu = Helpers.Common.GetOuOnly(de.Path);
					string requiredOu = Helpers.Common.GetOuOnly(user.OuMapping);
					if (!currentOu.Equals(requiredOu))
					{
						// Create the OU if it doesn't exist
						ad.CreateOuLevels(user.OuMapping);

						// Move user
						de = ad.MoveUser(employeeId, user.OuMapping);
						// The entry is fetched again by anchor so that de carries its new path.
						de = ad.GetUserByAnchorAttribute(employeeId);
					}
				}
			}

			adValues.Add("userPrincipalName", user.UserPrincipalName);
			adValues.Add("displayName", user.DisplayName);
			adValues.Add("Sn", user.Sn);
			adValues.Add("GivenName", user.GivenName);
			if (user.Attributes != null)
			{
				foreach (KeyValuePair<string, string> attribute in user.Attributes)
				{
					// Attributes from the service overwrite the standard values set above; the home
					// drive, home directory and profile path set next replace any the service
					// supplied.
					if (!adValues.ContainsKey(attribute.Key))
					{
						adValues.Add(attribute.Key, attribute.Value);
					}
					else
					{
						adValues[attribute.Key] = attribute.Value;
					}
				}
			}
			// These three are always set last and replace any value from the service, even a null
			// one.
			adValues["homeDrive"] = user.HomeDriveLetter;
			adValues["homeDirectory"] = user.HomeDrivePath;
			adValues["profilePath"] = user.ProfilePath;

			// The anchor is removed and then added again so it is always "ADAM-" plus the employee
			// id. With EmployeeId "20573" it becomes "ADAM-20573", whatever the service sent.
			if (adValues.ContainsKey(_anchorAttribute))
			{
				adValues.Remove(_anchorAttribute);
			}
			adValues.Add(_anchorAttribute, "ADAM-" + user.EmployeeId);

			// When bExists is set, nothing is written, but adValues is still returned, so Run
			// still exports them and runs the user scripts.
			if (!bExists)
			{
				if (de == null)
				{
					Logging.WriteInformation(logKey, $"Creating user {user.sAMAccountName}", JsonConvert.SerializeObject(user, Newtonsoft.Json.Formatting.Indented));

					// GetPassword returns null on an error and an empty string on a 204 reply;
					// either one is passed on to CreateUser.
					string password = GetPassword(user.ExternalId);

					de = ad.CreateUser(user.OuMapping, password, adValues);
				}
				else
				{
					Logging.WriteInformation(logKey, $"Updating user {user.sAMAccountName}", JsonConvert.SerializeObject(user, Newtonsoft.Json.Formatting.Indented));

					// The account is enabled before it is updated, so a user disabled by an
					// earlier delete becomes active again when a later change arrives.
					ad.EnableUserAccount(user.sAMAccountName);
					ad.UpdateUserProperties(user.sAMAccountName, adValues);
				}

				if (de != null)
				{
					// Groups are handled only when an entry exists after the create or update; a
					// null entry is logged as a failure to create.
					if (includeGroups)
					{
						UpdateGroupMemberships(ad, user);
					}

					de.Dispose();
				}
				else
				{
					Logging.WriteError(logKey, $"Unable to create user {user.sAMAccountName}");
				}
			}

			return adValues;
		}

		/// <summary>
		/// Each parent group is looked up through the group cache, created in its mapped OU if the
		/// directory lacks it, and the user is then added to it. Parents whose details cannot be
		/// fetched are skipped.
		/// </summary>
		private void UpdateGroupMemberships(LocalAd ad, ChangedUserDetails user)
		{
			// Ensure members are also groups
			if (user.MemberOf != null)
			{
				// The filtered list replaces MemberOf on the cached user object, so later uses of
				// this user see only the filtered entries.
				user.MemberOf = user.MemberOf.FindAll(m => !string.IsNullOrEmpty(m.ExternalId) && !string.IsNullOrEmpty(m.Name)).ToList();

				foreach (MemberDetails parent in user.MemberOf)
				{
					ChangedGroupDetails groupDetails = GetGroupDetails(parent.ExternalId);
					if (groupDetails != null)
					{
						DirectoryEntry deGroup = ad.GetGroup(groupDetails.GroupName);
						if (deGroup == null)
						{
							// Create Group
							deGroup = ad.CreateGroup(groupDetails.OuMapping, groupDetails.GroupName, "SIMS ID " + groupDetails.GroupType + " group");
						}

						if (deGroup != null)
						{
							// Add User to Group
							ad.AddUsersToGroup(deGroup, new List<string>() { user.sAMAccountName });
						}

						deGroup?.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Returns the cached group, or fetches it and applies SafeGroupName before caching it. A
		/// failed fetch or a 204 reply returns null and caches nothing, so the next call tries
		/// again.
		/// </summary>
		private ChangedGroupDetails GetGroupDetails(string externalId)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			ChangedGroupDetails group = null;

			if (string.IsNullOrEmpty(externalId))
			{
				return null;
			}

			if (!_cachedGroups.ContainsKey(externalId))
			{
				(ChangedGroupDetails grp, bool bResult) = GetGroup(externalId);
				if (bResult && grp != null)
				{
					group = grp;
					group.GroupName = SafeGroupName(group.GroupName, group.CompanyCode);

					_cachedGroups.Add(externalId, group);
				}
			}
			else
			{
				group = _cachedGroups[externalId];
			}

			return group;
		}

		/// <summary>
		/// Unlike the group cache, any fetch that counts as worked is cached. That includes the
		/// null result of a 204 reply, so later calls for that id return null without asking again.
		/// </summary>
		private ChangedUserDetails GetUserDetails(string externalId)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			ChangedUserDetails user = null;

			if (string.IsNullOrEmpty(externalId))
			{
				return null;
			}

			if (!_cachedUsers.ContainsKey(externalId))
			{
				(ChangedUserDetails result, bool bResult) = GetUser(externalId);
				if (bResult)
				{
					user = result;

					_cachedUsers.Add(externalId, user);
				}
			}
			else
			{
				user = _cachedUsers[externalId];
			}

			return user;
		}

		/// <summary>
		/// For a non-delete action, the group is found or created, and its directory members are
		/// compared with group.Members. Only members whose anchor starts with "ADAM-" count as
		/// current, so members added by other means are never removed.
		/// </summary>
		private void RunGroupAdActions(ChangedGroupDetails group, string actionType, string changeType)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			Logging.WriteInformation(logKey, $"Performing AD Actions for Group '{Helpers.Common.StripInvalidAdCharacters(group.GroupName)}", JsonConvert.SerializeObject(group, Newtonsoft.Json.Formatting.Indented));

			ActionType action = EnumConvertor.DecodeActionType(actionType);
			ChangeType change = EnumConvertor.DecodeChangeType(changeType);

			LocalAd ad = new LocalAd(_anchorAttribute);

			if (action == ActionType.Delete)
			{
				Debugger.Break();
			}
			else
			{
				// The group name and OU come from the cached details, while the members to compare
				// come from the group passed in.
				ChangedGroupDetails groupDetails = GetGroupDetails(group.ExternalId);

				List<string> currentUsers = new List<string>();

				DirectoryEntry deGroup = ad.GetGroup(groupDetails.GroupName);
				if (deGroup == null)
				{
					deGroup = ad.CreateGroup(groupDetails.OuMapping, groupDetails.GroupName, "SIMS ID " + groupDetails.GroupType + " group");
				}

				if (deGroup != null)
				{
					#region Users to Remove

					// Each value of member is a distinguished name. Entries that GetUserByDn does
					// not return, or that have no "ADAM-" anchor, are left out of the comparison.
					PropertyValueCollection members = deGroup.Properties["member"];
					foreach (string dn in members)
					{
						DirectoryEntry de = ad.GetUserByDn(dn);
						if (de != null)
						{
							string anchorValue = de.Properties[_anchorAttribute].Value?.ToString();
							string accountName = de.Properties["sAMAccountName"].Value.ToString();
							if (!string.IsNullOrEmpty(anchorValue))
							{
								if (anchorValue.StartsWith("ADAM-"))
								{
									// Names are lower-cased so that matching service names differ
									// only in case.
									currentUsers.Add(accountName.ToLower());
								}
							}
						}
					}
					Logging.WriteInformation(logKey, $"Our Users In Group {currentUsers.Count}", JsonConvert.SerializeObject(currentUsers));
					#endregion

					#region Users To Add Or Remove

					// Worked example: the directory holds managed users a and b, and the service
					// lists b and c. Then addUsers is [c] and removeUsers is [a].
					List<string> addUsers = new List<string>();
					// removeUsers is the same list object as currentUsers, so removing matched
					// names here also shrinks currentUsers.
					List<string> removeUsers = currentUsers;

					foreach (MemberDetails member in group.Members)
					{
						if (currentUsers.Contains(member.Name.ToLower()))
						{
							removeUsers.Remove(member.Name.ToLower());
						}
						else
						{
							addUsers.Add(member.Name);
						}
					}
					Logging.WriteInformation(logKey, $"Users To Add {addUsers.Count}", JsonConvert.SerializeObject(addUsers));
					Logging.WriteInformation(logKey, $"Users To Remove {removeUsers.Count}", JsonConvert.SerializeObject(removeUsers));
					#endregion

					// Ensure all users exist 
					if (addUsers.Any())
					{
						foreach (string user in addUsers)
						{
							try
							{
								// Locate user details
								MemberDetails member = group.Members.Where(m => m.Name.Equals(user)).FirstOrDefault();
								if (member != null)
								{
									Logging.WriteInformation(logKey, $" Adding user {member.Name}");

									ChangedUserDetails userDetails = GetUserDetails(member.ExternalId);
									// Each user to be added is created or updated first so the
									// account exists before the group add. A failure for one user
									// is logged and the rest go on.
									CreateOrUpdateUser(ad, userDetails, false);
								}
							}
							catch (Exception ex)
							{
								Logging.WriteException(logKey, ex);
							}
						}

						Logging.WriteInformation(logKey, $"Adding {addUsers.Count} users to Group", JsonConvert.SerializeObject(addUsers));
						try
						{
							// Every name in addUsers is passed, including any whose create failed.
							// A return count lower than expected is logged, not thrown.
							int iResult = ad.AddUsersToGroup(deGroup, addUsers);
							if (iResult != addUsers.Count)
							{
								Logging.WriteError(logKey, $"Expected to add {addUsers.Count} AddUsersToGroup() returned {iResult}");
							}
						}
						catch (Exception ex)
						{
							Logging.WriteException(logKey, ex);
						}
					}

					// Remove Users 
					if (removeUsers.Any())
					{
						Logging.WriteInformation(logKey, $"Removing {removeUsers.Count} users from Group", JsonConvert.SerializeObject(removeUsers));

						try
						{
							int iResult = ad.RemoveUsersFromGroup(deGroup, removeUsers);
							if (iResult != removeUsers.Count)
							{
								Logging.WriteError(logKey, $"Expected to remove {removeUsers.Count} RemoveUsersFromGroup() returned {iResult}");
							}
						}
						catch (Exception ex)
						{
							Logging.WriteException(logKey, ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes the ADAM- environment variables that an earlier change set for its scripts.
		/// </summary>
		private void ClearScriptVariables()
		{
			foreach (string name in Environment.GetEnvironmentVariables().Keys.Cast<string>().Where(k => k.StartsWith("ADAM-")).ToList())
			{
				Environment.SetEnvironmentVariable(name, null);
			}
		}

		/// <summary>
		/// Scripts run only when GroupScriptsFolder is set and exists. The group name is passed
		/// after StripInvalidAdCharacters.
		/// </summary>
		private void RunGroupScripts(string groupName)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			using (PowerShell ps = new PowerShell())
			{
				string folder = ConfigurationManager.AppSettings["GroupScriptsFolder"];
				if (!string.IsNullOrEmpty(folder))
				{
					if (Directory.Exists(folder))
					{
						ps.RunScripts(folder, "Group", Helpers.Common.StripInvalidAdCharacters(groupName));
					}
				}
			}
		}

		/// <summary>
		/// The same as RunGroupScripts, but uses UserScriptsFolder and the tag "User", and passes
		/// the account name.
		/// </summary>
		private void RunUserScripts(string sAMAccountName)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			using (PowerShell ps = new PowerShell())
			{
				string folder = ConfigurationManager.AppSettings["UserScriptsFolder"];
				if (!string.IsNullOrEmpty(folder))
				{
					if (Directory.Exists(folder))
					{
						ps.RunScripts(folder, "User", Helpers.Common.StripInvalidAdCharacters(sAMAccountName));
					}
				}
			}
		}

		/// <summary>
		/// Returns the decrypted body on 200, an empty string on 204, and null on any other status,
		/// on an exception, or for an empty id.
		/// </summary>
		public string GetPassword(string externalId)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			string password = null;

			if (string.IsNullOrEmpty(externalId))
			{
				return null;
			}

			try
			{
				var tokenResponse = GetToken();

				var client = new HttpClient
				{
					BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUri"])
				};
				client.SetBearerToken(tokenResponse.AccessToken);

				HttpResponseMessage response = null;

				try
				{
					// Builds "<PasswordEndpoint>/<externalId>" relative to ApiBaseUri.
					string endPoint = ConfigurationManager.AppSettings["PasswordEndpoint"] + "/" + externalId;
					response = client.GetAsync(endPoint).Result;
					if (response != null)
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							string body = response.Content.ReadAsStringAsync().Result;
							string organisationId = Registry.GetOrganisationId();
							password = Encryption.Decrypt(organisationId.ToLower(), body);
						}
						else
						{
							if (response.StatusCode == HttpStatusCode.NoContent)
							{
								// No Password
								password = "";
							}
							else
							{
								Logging.WriteError(logKey, $"Status: {(int)response.StatusCode} - {response.StatusCode}");
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(logKey, ex);
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(logKey, ex);
			}

			return password;
		}

		/// <summary>
		/// Returns worked true for both 200 and 204; only 200 fills user. Other statuses and
		/// exceptions give (null, false) and are logged.
		/// </summary>
		public (ChangedUserDetails user, bool worked) GetUser(string externalId)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			bool bResult = false;
			ChangedUserDetails user = null;

			try
			{
				var tokenResponse = GetToken();

				var client = new HttpClient
				{
					BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUri"])
				};
				client.SetBearerToken(tokenResponse.AccessToken);

				HttpResponseMessage response = null;

				try
				{
					string endPoint = ConfigurationManager.AppSettings["UserEndpoint"] + "/" + externalId;
					response = client.GetAsync(endPoint).Result;
					if (response != null)
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							string body = response.Content.ReadAsStringAsync().Result;
							string organisationId = Registry.GetOrganisationId();
							string jsonBody = Encryption.Decrypt(organisationId.ToLower(), body);
							user = JsonConvert.DeserializeObject<ChangedUserDetails>(jsonBody);
							bResult = true;
						}
						else
						{
							if (response.StatusCode == HttpStatusCode.NoContent)
							{
								// No Changes
								bResult = true;
							}
							else
							{
								Logging.WriteError(logKey, $"Status: {(int)response.StatusCode} - {response.StatusCode}");
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(logKey, ex);
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(logKey, ex);
			}

			return (user, bResult);
		}

		/// <summary>
		/// The same pattern as GetUser, with GroupEndpoint and a ChangedGroupDetails body.
		/// </summary>
		public (ChangedGroupDetails group, bool worked) GetGroup(string externalId)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			bool bResult = false;
			ChangedGroupDetails group = null;

			try
			{
				var tokenResponse = GetToken();

				var client = new HttpClient
				{
					BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUri"])
				};
				client.SetBearerToken(tokenResponse.AccessToken);

				HttpResponseMessage response = null;

				try
				{
					string endPoint = ConfigurationManager.AppSettings["GroupEndpoint"] + "/" + externalId;
					response = client.GetAsync(endPoint).Result;
					if (response != null)
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							string body = response.Content.ReadAsStringAsync().Result;
							string organisationId = Registry.GetOrganisationId();
							string jsonBody = Encryption.Decrypt(organisationId.ToLower(), body);
							group = JsonConvert.DeserializeObject<ChangedGroupDetails>(jsonBody);
							bResult = true;
						}
						else
						{
							if (response.StatusCode == HttpStatusCode.NoContent)
							{
								// No Changes
								bResult = true;
							}
							else
							{
								Logging.WriteError(logKey, $"Status: {(int)response.StatusCode} - {response.StatusCode}");
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(logKey, ex);
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(logKey, ex);
			}

			return (group, bResult);
		}

		/// <summary>
		/// worked is true for 200 (changes filled) and 204 (changes null). Run tells these apart by
		/// checking changes for null.
		/// </summary>
		public (Changes changes, bool worked) GetChanges(long sequence)
		{
			string logKey = $"{_product}.{_class}.{MethodBase.GetCurrentMethod().Name}()";

			bool bResult = false;
			Changes changes = null;

			try
			{
				var tokenResponse = GetToken();

				var client = new HttpClient
				{
					BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUri"])
				};
				client.SetBearerToken(tokenResponse.AccessToken);

				HttpResponseMessage response = null;

				try
				{
					string endPoint = ConfigurationManager.AppSettings["ChangesEndpoint"];
					// A sequence of 0 or less asks the bare endpoint; 42 asks
					// "<ChangesEndpoint>/42".
					if (sequence > 0)
					{
						endPoint += $"/{sequence}";
					}

					response = client.GetAsync(endPoint).Result;
					if (response != null)
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							string body = response.Content.ReadAsStringAsync().Result;
							string organisationId = Registry.GetOrganisationId();
							string jsonBody = Encryption.Decrypt(organisationId.ToLower(), body);
							changes = JsonConvert.DeserializeObject<Changes>(jsonBody);
							bResult = true;
						}
						else
						{
							if (response.StatusCode == HttpStatusCode.NoContent)
							{
								// No Changes
								bResult = true;
							}
							else
							{
								Logging.WriteError(logKey, $"Status: {(int)response.StatusCode} - {response.StatusCode}");
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(logKey, ex);
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(logKey, ex);
			}

			return (changes, bResult);
		}

		/// <summary>
		/// Runs on every API call; no token is kept between calls. The client id and secret in the
		/// config are decrypted with the machine name as the key.
		/// </summary>
		private IdentityModel.Client.TokenResponse GetToken()
		{
			string tokenEndpoint = ConfigurationManager.AppSettings["TokenEndPoint"];

			string clientId = Encryption.Decrypt(Environment.MachineName, ConfigurationManager.AppSettings["ClientId"]);
			Debug.WriteLine("ClientId: " + clientId);

			string clientSecret = Encryption.Decrypt(Environment.MachineName, ConfigurationManager.AppSettings["ClientSecret"]);
			string clientScopes = ConfigurationManager.AppSettings["ClientScopes"];

			var client = new IdentityModel.Client.TokenClient(new HttpClient(), new IdentityModel.Client.TokenClientOptions { Address = tokenEndpoint, ClientId = clientId, ClientSecret = clientSecret });
			// .Result blocks until the token reply arrives. Every HTTP call in this class waits in
			// the same way.
			return client.RequestClientCredentialsTokenAsync(clientScopes).Result;
		}

		/// <summary>
		/// When GroupNameRequiresDfeCode is true, the code is put in front of any name that lacks
		/// it, compared case-insensitively. For example, "Year 7" with code "123" gives "123 Year
		/// 7", and "123 Year 7" stays as it is.
		/// </summary>
		private string SafeGroupName(string groupName, string dfeCode)
		{
			string safeName = groupName;
			// bool.Parse throws if the setting is missing or is not "true" or "false".
			bool groupNameRequiresDfeCode = bool.Parse(ConfigurationManager.AppSettings["GroupNameRequiresDfeCode"]);
			if (groupNameRequiresDfeCode)
			{
				// Check that the new name contains the DfE code

				if (!groupName.ToLower().Contains(dfeCode.ToLower()))
				{
					safeName = dfeCode + " " + groupName;
				}
			}

			return safeName;
		}
	}
}
