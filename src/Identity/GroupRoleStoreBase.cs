/*
 * Builds a role store that answers lookups by normalized name and role-claim requests from an
 * in-memory snapshot of every named role and every role claim, instead of querying the database
 * each time. The snapshot is built by one shared task held in a static field, and it is rebuilt
 * once it is older than five minutes or if its load failed. Each store instance copies the current
 * snapshot's three collections in its constructor. Lookups by id still go to the database through
 * the base store.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.Common.EFCore;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Identity
{
    /// <summary>
    /// Roles come from the groups context, which must also be an IdentityDbContext of the same
    /// user, role and key types, because the base store is handed that context through a cast.
    /// </summary>
    public class GroupRoleStoreBase<TKey, TIdentityKey, TUser, TRole> : RoleStore<TRole, IdentityDbContext<TUser, TRole, TIdentityKey>, TIdentityKey>
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
        where TUser : IdentityUser<TIdentityKey>
        where TRole: IdentityRole<TIdentityKey>
    {
        /// <summary>
        /// Static fields in a generic class exist once per combination of type arguments, so each
        /// closed store type keeps its own snapshot and lock.
        /// </summary>
        private static object lockObj = new object();
        private static volatile Task<RefreshCacheResult> RefreshCacheTask = null;
        private class RefreshCacheResult
        {
            public DateTime LastCacheLoad = DateTime.Now;
            public IReadOnlyList<TRole> RoleCache = Array.Empty<TRole>();
            public IImmutableDictionary<string, TRole> NormalizedNameRoleCache = ImmutableDictionary<string, TRole>.Empty;
            public IImmutableDictionary<TIdentityKey, IList<Claim>> ClaimCache = ImmutableDictionary<TIdentityKey, IList<Claim>>.Empty;
        }
        /// <summary>
        /// The snapshot is fixed when the instance is built, so a refresh is seen only by stores
        /// created after it.
        /// </summary>
        private IReadOnlyList<TRole> RoleCache;
        private IImmutableDictionary<string, TRole> NormalizedNameRoleCache;
        private IImmutableDictionary<TIdentityKey, IList<Claim>> ClaimCache;

        private static async Task<RefreshCacheResult> RefreshCache(IAspNetGroupsDbContext<TKey, TIdentityKey> db)
        {
            RefreshCacheResult Result = new RefreshCacheResult();
            // Roles with a null normalized name are left out, because a null key could not go into
            // the name dictionary built next.
            Result.RoleCache = await db.Roles.Where(a => a.NormalizedName != null).Cast<TRole>().ToListAsync();
            Result.NormalizedNameRoleCache = Result.RoleCache.ToImmutableDictionary(a => a.NormalizedName);
            // Claims are grouped by role id, so a role with no claims has no entry at all;
            // GetClaimsAsync turns that case into an empty list.
            Result.ClaimCache = (await db.RoleClaims.ToListAsync()).GroupBy(rc => rc.RoleId).ToImmutableDictionary(a => a.Key, a => a.Select(b => new Claim(b.ClaimType, b.ClaimValue)).ToList() as IList<Claim>);
            Result.LastCacheLoad = DateTime.Now;
            return Result;
        }
        /// <summary>
        /// Throws InvalidCastException if the supplied context does not derive from the matching
        /// IdentityDbContext.
        /// </summary>
        private static IdentityDbContext<TUser, TRole, TIdentityKey> CastDb(IAspNetGroupsDbContext<TKey, TIdentityKey> db)
        {
            return (IdentityDbContext<TUser, TRole, TIdentityKey>)db;
        }
        /// <summary>
        /// Blocks the calling thread until a snapshot is ready, starting a new load when none is
        /// held.
        /// </summary>
        private static RefreshCacheResult GetCache(IAspNetGroupsDbContext<TKey, TIdentityKey> db)
        {
            var RefreshCacheTaskLocal = RefreshCacheTask;
            if (RefreshCacheTaskLocal!=null && RefreshCacheTaskLocal.IsCompleted)
            {
                // A faulted or cancelled task, a null result, or a load older than five minutes
                // clears the field. For example, a snapshot loaded at 10:00 is still used at
                // 10:04, but it is dropped at 10:05:01.
                if ((RefreshCacheTaskLocal.Status != TaskStatus.RanToCompletion) || (RefreshCacheTaskLocal.Result == null) || (RefreshCacheTaskLocal.Result.LastCacheLoad.AddMinutes(5) < DateTime.Now))
                {
                    RefreshCacheTask = null;
                }
            }

            // Each read of the field goes into the local, which another thread's clearing cannot reach.
            RefreshCacheTaskLocal = RefreshCacheTask;
            if (RefreshCacheTaskLocal == null)
            {
                // The second check inside the lock makes a single thread start the load, while
                // other threads that saw null reuse the task it stored.
                lock (lockObj)
                {
                    RefreshCacheTaskLocal = RefreshCacheTask;
                    if (RefreshCacheTaskLocal == null)
                    {
                        RefreshCacheTask = RefreshCacheTaskLocal = RefreshCache(db);
                    }
                }
            }
            // A failed load surfaces here as an AggregateException, and the field is cleared on
            // the next call so that the load is tried again.
            Task.WaitAll(RefreshCacheTaskLocal);
            return RefreshCacheTaskLocal.Result;
        }
        public GroupRoleStoreBase(IAspNetGroupsDbContext<TKey, TIdentityKey> db, IdentityErrorDescriber describer, IServiceProvider serviceProvider) : base(CastDb(db), describer)
        {
            using IServiceScope scope = serviceProvider.CreateScope();
            // The snapshot is loaded through a context from a new scope, not the injected one, and
            // that context is disposed only after the load has been awaited.
            using var database = scope.ServiceProvider.GetRequiredService<IAspNetGroupsDbContext<TKey, TIdentityKey>>();
            var cache = GetCache(database);
            RoleCache = cache.RoleCache;
            NormalizedNameRoleCache = cache.NormalizedNameRoleCache;
            ClaimCache = cache.ClaimCache;
        }
        public override Task<TRole> FindByIdAsync(string id, CancellationToken cancellationToken = default)
        {
            // Not served from the snapshot; the base store queries the database.
            return base.FindByIdAsync(id, cancellationToken);
        }
        public override Task<TRole> FindByNameAsync(string normalizedName, CancellationToken cancellationToken = default)
        {
            // The dictionary's default key comparison is case-sensitive, so the caller must pass
            // the already normalized name; an unknown name gives a null role.
            NormalizedNameRoleCache.TryGetValue(normalizedName, out TRole role);
            return Task.FromResult(role);
        }
        public override Task<IList<Claim>> GetClaimsAsync(TRole role, CancellationToken cancellationToken = default)
        {
            // A null role throws here because its Id is read. The stored list itself is handed
            // back, so the same instance goes to every caller of this snapshot.
            ClaimCache.TryGetValue(role.Id, out IList<Claim> claims);
            return Task.FromResult(claims ?? new List<Claim>());
        }
    }
}
