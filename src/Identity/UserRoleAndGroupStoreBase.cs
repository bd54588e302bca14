/*
 * Extends the Entity Framework Identity user store so that roles reached through group membership
 * count alongside roles assigned directly. Each role method first calls the base implementation
 * and then queries the group tables, following user-to-group rows to group-to-role links to roles.
 * Adding a role also places a user who has no group membership in the group named "Welcome". The
 * group tables are read through the context interface held here, while the base store receives the
 * same object cast to an IdentityDbContext.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Identity
{
    public class UserRoleAndGroupStoreBase<TKey, TIdentityKey, TUser, TRole> : 
        UserStore<TUser, IdentityRole<TIdentityKey>, IdentityDbContext<TUser, TRole, TIdentityKey>, TIdentityKey>,
        IUserRoleStore<TUser>
            where TKey : IEquatable<TKey>
            where TIdentityKey : IEquatable<TIdentityKey>
            where TUser : IdentityUser<TIdentityKey>
            where TRole : IdentityRole<TIdentityKey>
    {
        private IAspNetGroupsDbContext<TKey, TIdentityKey> db; 

        /// <summary>
        /// The one context object passed in is used by the base store and, through the db field, by
        /// the group queries.
        /// </summary>
        public UserRoleAndGroupStoreBase(IAspNetGroupsDbContext<TKey, TIdentityKey> db, 
            IdentityErrorDescriber describer) : base(db as IdentityDbContext<TUser, TRole, TIdentityKey>, describer)
        {
            this.db = db;
        }

        public override async Task AddToRoleAsync(TUser user, string roleName, CancellationToken cancellationToken)
        {
            await base.AddToRoleAsync(user, roleName, cancellationToken);

            // Only a user with no group membership at all gets a new row; a user already in any
            // group is left unchanged.
            var aspnetGroupsUser = db.AspNetUserGroups.FirstOrDefault(a => a.UserId.Equals(user.Id));
            if (aspnetGroupsUser == null)
            {
                aspnetGroupsUser = db.AspNetUserGroups.New();
                aspnetGroupsUser.UserId = user.Id;
                // If no group is named "Welcome", FirstOrDefault yields the default key value for
                // GroupId.
                aspnetGroupsUser.GroupId = db.AspNetGroups.Where(a => a.Name == "Welcome").Select(b => b.Id).FirstOrDefault();
                db.AspNetUserGroups.Add(aspnetGroupsUser);
                await db.SaveChangesAsync(cancellationToken);
            }
        }

        public override async Task<IList<string>> GetRolesAsync(TUser user, CancellationToken cancellationToken)
        {
            // An empty list replaces null, which the as cast gives when the base result is not a
            // List<string>.
            List<string> result = await base.GetRolesAsync(user, cancellationToken) as List<string>;
            result ??= new List<string>();

            // Follows the user's groups to their role links and then to the roles, taking each
            // role name. Directly held roles are not filtered out, so a name can appear twice.
            List<string> groupsRoles = 
                (from a in db.AspNetUserGroups.Where(a => a.UserId.Equals(user.Id))
                 join f in db.AspNetRolesGroupsLink on a.GroupId equals f.GroupId
                 join h in db.Roles on f.RoleId equals h.Id
                 select h.Name).ToList();

            result.AddRange(groupsRoles);

            return result;                        
        }

        /// <summary>
        /// Group members are matched through the groups linked to the role, each once. They are
        /// appended without removing users already listed directly.
        /// </summary>
        public override async Task<IList<TUser>> GetUsersInRoleAsync(string roleName, CancellationToken cancellationToken)
        {
            List<TUser> users = await base.GetUsersInRoleAsync(roleName, cancellationToken) as List<TUser>;
            List<TUser> groupsUsers =
                (from b in db.AspNetGroups
                 join c in db.AspNetRolesGroupsLink on b.Id equals c.GroupId
                 join d in db.Roles on c.RoleId equals d.Id
                 join e in db.AspNetUserGroups on c.GroupId equals e.GroupId
                 join k in db.Users on e.UserId equals k.Id
                 where d.NormalizedName == roleName
                 select k).Distinct().ToList() as List<TUser>;
            // Guards against the as cast giving null for the query result.
            groupsUsers ??= new List<TUser>();
            users.AddRange(groupsUsers);
            return users;
        }

        /// <summary>
        /// The group lookup runs only when no direct role is found. It matches the role through
        /// the links of the user's groups, as GetRolesAsync lists it.
        /// </summary>
        public override async Task<bool> IsInRoleAsync(TUser user, string roleName, CancellationToken cancellationToken)
        {
            // UserManager passes the normalized role name, which is why the group query below
            // compares it with NormalizedName.
            bool result = await base.IsInRoleAsync(user, roleName, cancellationToken);

            if (!result)
            {
                result = (from c in db.AspNetGroups
                             join f in db.AspNetRolesGroupsLink on c.Id equals f.GroupId
                             join r in db.Roles on f.RoleId equals r.Id
                             join h in db.AspNetUserGroups on f.GroupId equals h.GroupId
                             where h.UserId.Equals(user.Id) && r.NormalizedName == roleName
                             select h).Any();
            }
            return result;
        }

        /// <summary>
        /// Only the first matching membership row is removed, so the user leaves one group linked
        /// to the role. Other group paths to the role remain.
        /// </summary>
        public override async Task RemoveFromRoleAsync(TUser user, string roleName, CancellationToken cancellationToken)
        {
            // Direct role removal runs first, and the group step then runs whether or not the user
            // held the role directly.
            await base.RemoveFromRoleAsync(user, roleName, cancellationToken);

            var link = (from a in db.AspNetGroups
                        join f in db.AspNetRolesGroupsLink on a.Id equals f.GroupId
                        join r in db.Roles on f.RoleId equals r.Id
                        join h in db.AspNetUserGroups on f.GroupId equals h.GroupId
                        where h.UserId.Equals(user.Id) && r.NormalizedName == roleName
                        select h).FirstOrDefault();
            if (link != null)
            {
                db.AspNetUserGroups.Remove(link);
                // Saves only when a membership row was removed.
                await db.SaveChangesAsync(cancellationToken);
            }
        }
    }
}
