/*
 * Expands a signed-in user's role claims by following group-to-role mappings until no new names
 * appear, then adds a marker claim so that later calls leave the identity alone. Names are
 * gathered from two role claim types and merged case-insensitively. Each pass looks the names up
 * in a shared static dictionary, upper-case group name to role names, held in a MemoryCache, and
 * queries the database only for names not yet cached. The dictionary is mutable and shared across
 * requests, so every read and write of it happens under a lock on the dictionary itself.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Constants;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Identity
{
    public class NestedGroupRolesClaimsTransformationBase<TKey, TIdentityKey> : IClaimsTransformation
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
    {
        private readonly IAspNetGroupsDbContext<TKey, TIdentityKey> db;
        /// <summary>
        /// Static in a generic class, so each TKey/TIdentityKey pair has its own cache instance.
        /// </summary>
        static MemoryCache memoryCache = new MemoryCache(new MemoryCacheOptions());
        public NestedGroupRolesClaimsTransformationBase(IAspNetGroupsDbContext<TKey, TIdentityKey> db)
        {
            this.db = db;
        }

        public virtual async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            // A principal with neither a name-identifier nor a name claim is returned unchanged.
            if (principal.HasClaim(c => c.Type == ClaimTypes.NameIdentifier || c.Type == ClaimTypes.Name))
            {
                ClaimsIdentity identity = (ClaimsIdentity)principal.Identity;

                Claim groupsExpanded = identity.FindFirst(UserClaims.GroupsExpandedClaim);
                if (groupsExpanded != null)
                {
                    // With the marker set to "false" the identity is kept as is; any other marker
                    // value removes the first role claim found.
                    if (groupsExpanded.Value != "false")
                    {
                        identity.RemoveClaim(identity.FindFirst(ClaimTypes.Role));
                    }
                    return principal;
                }

                TIdentityKey identityKey;
                try
                {
                    var userClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
                    if (userClaim == null)
                    {
                        userClaim = identity.FindFirst(ClaimTypes.Name);
                    }
                    // Only string keys are supported; any other key type throws, and the catch
                    // below returns the principal unchanged.
                    Type type = typeof(TIdentityKey);
                    if (type.Equals(typeof(string)))
                    {
                        identityKey = (TIdentityKey)(object)userClaim.Value;
                    }
                    else
                    {
                        throw new Exception("DataType no Soportado, no hay Conversor Definido en Data.GroupRolesClaimsTransformationBase");
                    }
                }
                catch
                {
                    return principal;
                }

                // An unknown user gets no marker, so the next call tries the lookup again.
                IdentityUser<TIdentityKey> user = await db.Users.FirstOrDefaultAsync(a => a.Id.Equals(identityKey));
                if (user == null)
                {
                    return principal;
                }

                List<string> groupsToRead = identity.FindAll(ClaimTypes.Role).Select(a => a.Value).ToList();
                // The xmlsoap role claim type is read as well; values already present, ignoring
                // case, are skipped.
                foreach (var item in identity.FindAll("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/role").Select(a => a.Value).ToList())
                {
                    if (!groupsToRead.Exists(a=> a.ToUpper()== item.ToUpper()))
                    {
                        groupsToRead.Add(item);
                    }
                }

                bool gruposAdicionales = true;
                while (gruposAdicionales)
                {
                    List<string> gruposAdicionalesProcesar = new List<string>();
                    // The entry is created without an expiration, so it lives as long as the cache
                    // keeps it. Its keys are upper-cased group names.
                    Dictionary<string, List<string>> cachedGroupRoles = memoryCache.GetOrCreate($"AspNetGroups-{typeof(TKey).Name + typeof(TIdentityKey).Name}-RoleGroup", entry => new Dictionary<string, List<string>>());

                    lock (cachedGroupRoles)
                    {
                        // Adds the cached roles of every listed name. Nesting is resolved across
                        // loop passes: if "Sales" maps to "Reports", and "Reports" maps to
                        // nothing, the first pass queries SALES, the next adds Reports and queries
                        // REPORTS, and the one after finds nothing new and stops.
                        foreach (List<string> item in cachedGroupRoles.Where(a => groupsToRead.Exists(b => b.ToUpper() == a.Key.ToUpper())).Select(a => a.Value))
                        {
                            foreach (string gr in item)
                            {
                                if (!groupsToRead.Exists(a => a.ToUpper() == gr.ToUpper()))
                                {
                                    groupsToRead.Add(gr);
                                }
                            }
                        }
                        foreach (string gr in groupsToRead)
                        {
                            // Collects upper-cased names that have no cache entry yet; when none
                            // remain, the loop ends.
                            if (!cachedGroupRoles.ContainsKey(gr.ToUpper()) && !gruposAdicionalesProcesar.Contains(gr.ToUpper()))
                            {
                                gruposAdicionalesProcesar.Add(gr.ToUpper());
                            }
                        }
                    }

                    if (gruposAdicionalesProcesar.Count == 0)
                    {
                        gruposAdicionales = false;
                    }
                    else
                    {
                        // The query runs outside the lock because an await cannot occur inside a
                        // lock block.
                        var aspNetGroupRoles = await db.GroupRoles.Where(a => gruposAdicionalesProcesar.Contains(a.GroupName.ToUpper())).Select(a => new { a.GroupName, a.RoleName }).ToListAsync();
                        lock (cachedGroupRoles)
                        {
                            foreach (string gr in gruposAdicionalesProcesar)
                            {
                                // Names that matched no rows get an empty list, which marks them
                                // as checked so they are not queried again and the loop can end.
                                if (!cachedGroupRoles.ContainsKey(gr))
                                {
                                    cachedGroupRoles.Add(gr, new List<string>());
                                }
                            }
                            foreach (var item in aspNetGroupRoles)
                            {
                                // Group names from the database are upper-cased to match the cache
                                // keys; role names are stored as returned, and duplicates are
                                // compared case-sensitively.
                                if (!cachedGroupRoles.ContainsKey(item.GroupName.ToUpper()))
                                {
                                    cachedGroupRoles.Add(item.GroupName.ToUpper(), new List<string>());
                                }
                                if (!cachedGroupRoles[item.GroupName.ToUpper()].Contains(item.RoleName))
                                {
                                    cachedGroupRoles[item.GroupName.ToUpper()].Add(item.RoleName);
                                }
                            }
                        }
                    }
                }

                // Both the original group names and every expanded role become role claims.
                foreach (var item in groupsToRead)
                {
                    if (!identity.HasClaim(ClaimTypes.Role, item))
                    {
                        identity.AddClaim(new Claim(ClaimTypes.Role, item));
                    }
                }
                // The marker makes the early return above handle the next call on this identity.
                Claim newGroupsExpanded = new Claim(UserClaims.GroupsExpandedClaim, "false");
                identity.AddClaim(newGroupsExpanded);
            }
            return principal;
        }
    }
}
