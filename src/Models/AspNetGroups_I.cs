/*
 * Define the shape of group rows, of links from a group to a role, and of user-to-group membership
 * rows, each keyed by the Identity key type; the groups context exposes sets of them.
 */
using System;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Models
{
    public interface IAspNetGroups<TIdentityKey> 
        where TIdentityKey : IEquatable<TIdentityKey>
    {
        TIdentityKey Id { get; set; }
        string Name { get; set; }
    }

    /// <summary>
    /// Each row grants one role to every member of one group.
    /// </summary>
    public interface IAspNetRolesGroupsLink<TIdentityKey>
        where TIdentityKey : IEquatable<TIdentityKey>
    {
        TIdentityKey GroupId { get; set; }
        TIdentityKey RoleId { get; set; }
    }

    public interface IAspNetUserGroups<TIdentityKey>
        where TIdentityKey : IEquatable<TIdentityKey>
    {
        TIdentityKey GroupId { get; set; }
        TIdentityKey UserId { get; set; }
    }

    /// <summary>
    /// One role reached through one group.
    /// </summary>
    public interface IAspNetGroupRoles
    {
        string GroupName { get; set; }
        string RoleName { get; set; }
    }
}
