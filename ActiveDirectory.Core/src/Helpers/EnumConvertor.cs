/*
 * Translates the codes carried on change records into the ActionType and ChangeType enums that the
 * rest of the code switches on. The comparison is exact and case-sensitive.
 */
using ActiveDirectory.Core.Enums;

namespace ActiveDirectory.Core.Helpers
    {
    /// <summary>
    /// Turns the source's action and change codes into enums; an unknown code gives Unknown.
    /// </summary>
    public static class EnumConvertor
        {
        public static ActionType DecodeActionType(string actionType)
            {
            switch (actionType)
                {
                case "C":
                    return ActionType.Create;
                case "U":
                    return ActionType.Update;
                case "D":
                    return ActionType.Delete;
                default:
                    return ActionType.Unknown;
                }
            }

        public static ChangeType DecodeChangeType(string changeType)
            {
            // Only "GM" counts. The "UC" that user changes carry, null, and lower-case "gm" all
            // give Unknown.
            return changeType == "GM" ? ChangeType.GroupMembership : ChangeType.Unknown;
            }
        }
    }
