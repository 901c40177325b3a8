// Stand-in for Torritix.Client.Framework.Security, the maker's library that no registry serves:
// the well-known SIDs that the availability event of the server grants access to (Windows only).
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Torritix.Client.Framework.Security
{
    [SupportedOSPlatform("windows")]
    public static class LocalAccounts
    {
        public static class Groups
        {
            public static readonly SecurityIdentifier BuiltinUsersSid = new("S-1-5-32-545");
        }

        public static class Users
        {
            public static readonly SecurityIdentifier LocalSystemSid = new("S-1-5-18");
        }
    }
}
