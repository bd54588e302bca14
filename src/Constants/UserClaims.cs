/*
 * Defines one claim type URI as a constant for shared use.
 */
namespace Talrenia.AspNetCore.Security.AspNetGroups.Constants
{
    public static class UserClaims
    {
        public const string GroupsExpandedClaim = "http://schemas.talrenia.local/ws/2021/03/identity/claims/groupsexpanded";
    }
}
