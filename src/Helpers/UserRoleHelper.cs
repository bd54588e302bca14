/*
 * Creates groups and roles by name when they are missing, and links a group to every role marked
 * as administrative. The constructor loads all groups and roles into in-memory lists once. Later
 * lookups use these lists, and each new row goes into both the context and the list. Each create
 * call records the name-to-id pair in a public dictionary. AssignAdministratorRoles reads
 * AdminRoleIdDictionary, so roles must go through CreateUserRole first or nothing is linked.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Helpers
{
    public class UserRoleHelper<TKey, TIdentityKey>
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
    {
        private IAspNetGroupsDbContext<TKey, TIdentityKey> db;
        /// <summary>
        /// Snapshot taken in the constructor, so rows added elsewhere afterwards are not seen by
        /// the name lookups.
        /// </summary>
        private List<IAspNetGroups<TIdentityKey>> AspNetGroups;
        private List<IdentityRole<TIdentityKey>> Roles;

        public Dictionary<string, TIdentityKey> GroupIdDictionary { get; private set; } = new Dictionary<string, TIdentityKey>();

        public Dictionary<string, TIdentityKey> RoleIdDictionary { get; private set; } = new Dictionary<string, TIdentityKey>();

        public Dictionary<string, TIdentityKey> AdminRoleIdDictionary { get; private set; } = new Dictionary<string, TIdentityKey>();

        public UserRoleHelper(IAspNetGroupsDbContext<TKey, TIdentityKey> db)
        {
            this.db = db;

            AspNetGroups = db.AspNetGroups.ToList();
            Roles = db.Roles.ToList();
        }

        public virtual TIdentityKey CreateGroup(string GroupName)
        {
            // The name match is an exact, case-sensitive comparison against the cached list, so a
            // second call with the same name returns the same id without another insert.
            var group = AspNetGroups.Where(a => a.Name == GroupName).FirstOrDefault();
            if (group == null)
            {
                group = db.AspNetGroups.New();
                group.Name = GroupName;
                db.AspNetGroups.Add(group);

                AspNetGroups.Add(group);
                db.SaveChanges();
            }

            if(!GroupIdDictionary.ContainsKey(GroupName))
            {
                GroupIdDictionary.Add(GroupName, group.Id);
            }

            return group.Id;
        }

        /// <summary>
        /// AdminRole defaults to true, so a role counts as administrative unless false is passed.
        /// </summary>
        public virtual TIdentityKey CreateUserRole(string RoleName, bool AdminRole = true)
        {
            var role = Roles.Where(a => a.Name == RoleName).FirstOrDefault();
            if (role == null)
            {
                role = db.Roles.New();
                role.Name = RoleName;
                // For example "Editors" gets the normalized name "EDITORS"; ToUpper uses the
                // current culture.
                role.NormalizedName = RoleName.ToUpper();
                db.Roles.Add(role);

                Roles.Add(role);
                db.SaveChanges();
            }

            if (!RoleIdDictionary.ContainsKey(RoleName))
            {
                RoleIdDictionary.Add(RoleName, role.Id);
            }

            if (AdminRole && !AdminRoleIdDictionary.ContainsKey(RoleName))
            {
                AdminRoleIdDictionary.Add(RoleName, role.Id);
            }

            return role.Id;
        }

        public virtual void AssignAdministratorRoles(TIdentityKey GroupID)
        {
            // Existing links for the group are loaded once, and new links are appended to this
            // list as well, so the check on later passes of the loop also sees them.
            var AspNetRolesLink = db.AspNetRolesGroupsLink.Where(a => a.GroupId.Equals(GroupID)).ToList();

            foreach (var r in AdminRoleIdDictionary)
            {
                if (!AspNetRolesLink.Any(a => a.GroupId.Equals(GroupID) && a.RoleId.Equals(r.Value)))
                {
                    var newLink = db.AspNetRolesGroupsLink.New();
                    newLink.GroupId = GroupID;
                    newLink.RoleId = r.Value;
                    db.AspNetRolesGroupsLink.Add(newLink);

                    AspNetRolesLink.Add(newLink);
                }
            }

            // One save covers every link added in the loop, and it runs even when nothing was
            // added.
            db.SaveChanges();
        }
    }
}
