/*
 * Expands a signed-in user's role claims through group membership. The user is identified by the
 * first name-identifier or name claim and must exist in the database. A principal that already
 * carries the marker claim is returned unchanged. Each distinct role claim value is looked up as a
 * group name, first in a static cache and then, for cache misses, with one joined query. The roles
 * found are appended as role claims, and then the marker claim is added.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Constants;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Identity
{
    /// <summary>
    /// Process any Claims with type = http://schemas.microsoft.com/ws/2008/06/identity/claims/role. Treats their values as group names and adds the roles linked to these groups as role claims.
    /// </summary>
    public class GroupRolesClaimsTransformationBase<TKey, TIdentityKey> : IClaimsTransformation
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
    {
        private readonly IAspNetGroupsDbContext<TKey, TIdentityKey> db;

        public GroupRolesClaimsTransformationBase(IAspNetGroupsDbContext<TKey, TIdentityKey> db)
        {
            this.db = db;
        }

        public virtual async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            var identity = ((ClaimsIdentity)principal.Identity);

            var identityClaim = principal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier || c.Type == ClaimTypes.Name);
            if (identityClaim == null)
                return principal;

            // The key type's converter reads string, number and Guid keys. A claim value that
            // cannot be converted to TIdentityKey makes it throw instead of returning the
            // principal unchanged.
            var identityKey = (TIdentityKey)TypeDescriptor.GetConverter(typeof(TIdentityKey)).ConvertFromInvariantString(identityClaim.Value);

            // If no user matches, the principal is returned without the marker claim, so the
            // lookup runs again on the next call.
            var result = await db.Users.FirstOrDefaultAsync(a => a.Id.Equals(identityKey));
            if (result == null)
                return principal;

            // Get current roles
            if (principal.Claims.Any(a => a.Type == UserClaims.GroupsExpandedClaim))
                return principal;

            // Distinct keeps each name from being looked up twice, and keeps the later
            // groupRoles.Add calls from failing on a duplicate key.
            var roleNames = principal.Claims
                    .Where(a => a.Type == ClaimTypes.Role)
                    .Select(a => a.Value)
                    .Distinct()
                    .ToList();

            List<string> groupsToRead = new List<string>();

            Dictionary<string, List<string>> groupRoles = new Dictionary<string, List<string>>();

            foreach (var role in roleNames)
            {
                // Only groups with at least one linked role get a cache entry, so a plain role
                // name misses every time and is queried again.
                List<string>? item = memoryCache.Get<List<string>>(role);

                if (item == null)
                {
                    groupsToRead.Add(role);
                }
                else
                {
                    groupRoles.Add(role, item);
                }
            }

            if (groupsToRead.Count > 0)
            {
                // Inner joins drop groups with no linked roles. With "Admins" linked to Read and
                // Write, and "Editor" not a group, the rows are (Admins, Read) and (Admins,
                // Write).
                var expandedList = await db.AspNetGroups
                  .Join(db.AspNetRolesGroupsLink, g => g.Id, rgl => rgl.GroupId, (g, rgl) => new { g, rgl })
                  .Join(db.Roles, h => h.rgl.RoleId, r => r.Id, (h, r) => new { h, r })
                  .Where(h => groupsToRead.Contains(h.h.g.Name))
                  .Select(h => new { GroupName = h.h.g.Name, RoleName = h.r.Name })
                  .Distinct()
                  .ToListAsync();


                // The rows from the example become {Admins: [Read, Write]}.
                var expandedGroups =
                    expandedList
                        .GroupBy(a => a.GroupName)
                        .ToDictionary(a => a.Key, a => a.Select(b => b.RoleName).ToList());

                foreach (var expandedGroup in expandedGroups)
                {
                    // Absolute one-minute expiry, so changes to the group-role links can take up
                    // to a minute to show.
                    memoryCache.Set(expandedGroup.Key, expandedGroup.Value, new MemoryCacheEntryOptions()
                    {
                        AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1),
                    });

                    groupRoles.Add(expandedGroup.Key, expandedGroup.Value);
                }
            }

            // No de-duplication is done, so a role linked to two groups, or already held, gets
            // another claim. The added roles are not expanded in turn.
            foreach (var roleGroup in groupRoles.SelectMany(a => a.Value))
            {
                Claim roleClaim = new Claim(ClaimTypes.Role, roleGroup);
                identity.AddClaim(roleClaim);
            }

            // The marker claim makes later calls for this principal return early.
            identity.AddClaim(new Claim(UserClaims.GroupsExpandedClaim, "1"));

            return principal;
        }

        /// <summary>
        /// This static cache is shared by all instances with the same TKey and TIdentityKey, and it
        /// lasts for the life of the process.
        /// </summary>
        private static MemoryCache memoryCache = new MemoryCache(new MemoryCacheOptions());
    }
}
