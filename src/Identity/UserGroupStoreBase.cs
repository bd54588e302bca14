/*
 * Maps sign-in role operations onto group membership: a role name is matched against group names,
 * and a user holds the role through a row in the user-group table. Every method builds the same
 * join, from users through memberships to groups, and then filters by group name, by user id or by
 * both. Reads run that query directly. Adding and removing memberships save at once, so each call
 * commits on its own.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Identity
{
    public class UserGroupStoreBase<TKey, TIdentityKey, TUser, TRole> :
        UserStore<TUser, IdentityRole<TIdentityKey>, IdentityDbContext<TUser, TRole, TIdentityKey>, TIdentityKey>,
        IUserRoleStore<TUser>
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
        where TUser : IdentityUser<TIdentityKey>
        where TRole : IdentityRole<TIdentityKey>
    {
        /// <summary>
        /// The same context given to the base store, kept under its group interface so the methods
        /// can reach the group and membership sets.
        /// </summary>
        IAspNetGroupsDbContext<TKey, TIdentityKey> db;

        public UserGroupStoreBase(IAspNetGroupsDbContext<TKey, TIdentityKey> db, IdentityErrorDescriber describer)
            : base(db as IdentityDbContext<TUser, TRole, TIdentityKey>, describer)
        {
            this.db = db;
        }

        public override async Task AddToRoleAsync(TUser user, string roleName, System.Threading.CancellationToken cancellationToken)
        {
            // The existence check makes adding a duplicate a no-op: a user already linked to a
            // group with this name gets no second membership row.
            if (await db.Users.Join(db.AspNetUserGroups, c => c.Id, crg => crg.UserId, (c, crg) => new { c, crg })
                .Join(db.AspNetGroups, h => h.crg.GroupId, g => g.Id, (h, g) => new { h, g })
                .Where(h => h.g.Name == roleName && h.h.c.Id.Equals(user.Id))
                .Select(h => h.g)
                .AnyAsync() == false)
            {
                var newUserGroup = db.AspNetUserGroups.New();
                newUserGroup.UserId = user.Id;
                // The group id is looked up by name alone, and the first match is used.
                newUserGroup.GroupId = db.AspNetGroups.Where(a => a.Name == roleName)
                    .Select(a => a.Id)
                    .FirstOrDefault();
                // No group by this name leaves the default key: report the missing role, as the
                // base store does, rather than save a row that points at no group.
                if (EqualityComparer<TIdentityKey>.Default.Equals(newUserGroup.GroupId, default))
                {
                    throw new InvalidOperationException($"Role {roleName} does not exist.");
                }
                db.AspNetUserGroups.Add(newUserGroup);
                await db.SaveChangesAsync();
            }
        }

        public override async Task<IList<string>> GetRolesAsync(TUser user, System.Threading.CancellationToken cancellationToken)
        {
            return await db.Users.Join(db.AspNetUserGroups, c => c.Id, crg => crg.UserId, (c, crg) => new { c, crg })
                .Join(db.AspNetGroups, h => h.crg.GroupId, g => g.Id, (h, g) => new { h, g })
                .Where(h => h.h.c.Id.Equals(user.Id))
                .Select(h => h.g.Name)
                .Distinct()
                .ToListAsync();
        }

        public override async Task<IList<TUser>> GetUsersInRoleAsync(string roleName, System.Threading.CancellationToken cancellationToken)
        {
            return (await db.Users.Join(db.AspNetUserGroups, c => c.Id, crg => crg.UserId, (c, crg) => new { c, crg })
                .Join(db.AspNetGroups, h => h.crg.GroupId, g => g.Id, (h, g) => new { h, g })
                .Where(h => h.g.Name == roleName)
                .Select(h => h.h.c)
                .Distinct()
                .ToListAsync()).Cast<TUser>().ToList();
        }

        public override async Task<bool> IsInRoleAsync(TUser user, string roleName, System.Threading.CancellationToken cancellationToken)
        {
            // The result is true as soon as any joined row has both this group name and this
            // user's id.
            return await db.Users.Join(db.AspNetUserGroups, c => c.Id, crg => crg.UserId, (c, crg) => new { c, crg })
                .Join(db.AspNetGroups, h => h.crg.GroupId, g => g.Id, (h, g) => new { h, g })
                .Where(h => h.g.Name == roleName && h.h.c.Id.Equals(user.Id))
                .Select(h => h.g)
                .AnyAsync();
        }

        public override async Task RemoveFromRoleAsync(TUser user, string roleName, System.Threading.CancellationToken cancellationToken)
        {
            var userGroup = await db.Users.Join(db.AspNetUserGroups, c => c.Id, crg => crg.UserId, (c, crg) => new { c, crg })
                .Join(db.AspNetGroups, h => h.crg.GroupId, g => g.Id, (h, g) => new { h, g })
                .Where(h => h.g.Name == roleName && h.h.c.Id.Equals(user.Id))
                .Select(h => h.h.crg)
                .FirstOrDefaultAsync();
            // When no membership matches, nothing is removed and nothing is saved.
            if (userGroup != null)
            {
                db.AspNetUserGroups.Remove(userGroup);
                await db.SaveChangesAsync();
            }
        }
    }
}
