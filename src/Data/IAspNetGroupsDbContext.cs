using Microsoft.AspNetCore.Identity;
using System;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;
using Talrenia.Common.EFCore;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Data
{
    /// <summary>
    /// Data access this package needs: the three group tables plus the Identity users, roles and
    /// role claims.
    /// </summary>
    public interface IAspNetGroupsDbContext<TKey, TIdentityKey, TUser, TRole, TRoleClaim> : IDbContext
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
        where TUser : IdentityUser<TIdentityKey>
        where TRole : IdentityRole<TIdentityKey>
        where TRoleClaim : IdentityRoleClaim<TIdentityKey>
    {
        /// <summary>
        /// Group names are matched against role names by the store's role checks.
        /// </summary>
        GenericDbSet<IAspNetGroups<TIdentityKey>> AspNetGroups { get; }
        GenericDbSet<IAspNetRolesGroupsLink<TIdentityKey>> AspNetRolesGroupsLink { get; }
        GenericDbSet<IAspNetUserGroups<TIdentityKey>> AspNetUserGroups { get; }
        /// <summary>
        /// Each group name with the name of every role linked to it.
        /// </summary>
        GenericDbSet<IAspNetGroupRoles> GroupRoles { get; }

        GenericDbSet<TUser> Users { get; }
        GenericDbSet<TRole> Roles { get; }
        GenericDbSet<TRoleClaim> RoleClaims { get; }
    }

    /// <summary>
    /// The data interface with the Identity user, role and role claim classes themselves.
    /// </summary>
    public interface IAspNetGroupsDbContext<TKey, TIdentityKey> : IAspNetGroupsDbContext<TKey, TIdentityKey,
        IdentityUser<TIdentityKey>, IdentityRole<TIdentityKey>, IdentityRoleClaim<TIdentityKey>>
        where TKey : IEquatable<TKey>
        where TIdentityKey : IEquatable<TIdentityKey>
    {
    }
}
