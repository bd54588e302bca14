/*
 * Maps ASP.NET Identity users and roles, together with group tables, onto one EF Core context, and
 * exposes every set through the group data interface. The four small entity classes are the
 * concrete rows behind the library's interfaces. OnModelCreating names their tables, gives the two
 * link tables composite keys, and maps GroupRole to a keyless raw SQL join. The explicit interface
 * properties wrap the context's DbSets in GenericDbSet, so callers typed by the interface query
 * and add through interface types while EF still tracks the concrete classes.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;
using Talrenia.Common.EFCore;
using GroupsData = Talrenia.AspNetCore.Security.AspNetGroups.Data.IAspNetGroupsDbContext<string, string,
    Microsoft.AspNetCore.Identity.IdentityUser<string>, Microsoft.AspNetCore.Identity.IdentityRole<string>,
    Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>>;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Example
{
    /// <summary>
    /// Group row whose Id is generated on insert and whose Name is compared without regard to case
    /// by the NOCASE collation.
    /// </summary>
    public class AspNetGroup : IAspNetGroups<string>
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Row that links one group to one role; the pair (GroupId, RoleId) is the key, so the same
    /// link can be stored only once.
    /// </summary>
    public class AspNetRolesGroupsLink : IAspNetRolesGroupsLink<string>
    {
        public string GroupId { get; set; }
        public string RoleId { get; set; }
    }

    /// <summary>
    /// Membership of one user in one group, keyed by the pair (GroupId, UserId).
    /// </summary>
    public class AspNetUserGroup : IAspNetUserGroups<string>
    {
        public string GroupId { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// Pair of names read from the SQL join mapped in OnModelCreating; it has no key, so EF reads
    /// these rows without tracking them.
    /// </summary>
    public class GroupRole : IAspNetGroupRoles
    {
        public string GroupName { get; set; }
        public string RoleName { get; set; }
    }

    /// <summary>
    /// The caller's own Identity context, which also maps the three group tables.
    /// </summary>
    public class ExampleDbContext : IdentityDbContext<IdentityUser<string>, IdentityRole<string>, string>,
        IAspNetGroupsDbContext<string, string>
    {
        public ExampleDbContext(DbContextOptions<ExampleDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Identity's own configuration is applied first, so the key settings below change it
            // rather than being overwritten by it.
            base.OnModelCreating(builder);
            // Marks the string keys of users and roles as generated on add, so a new row whose Id
            // was left unset still gets a key on insert.
            builder.Entity<IdentityUser<string>>().Property(a => a.Id).ValueGeneratedOnAdd();
            builder.Entity<IdentityRole<string>>().Property(a => a.Id).ValueGeneratedOnAdd();
            builder.Entity<AspNetGroup>(b =>
            {
                b.ToTable("AspNetGroups");
                b.Property(a => a.Id).ValueGeneratedOnAdd();
                // UserManager passes upper-cased role names, which must still match group names.
                b.Property(a => a.Name).UseCollation("NOCASE");
            });
            // Composite keys make the link and membership tables reject a second identical pair.
            builder.Entity<AspNetRolesGroupsLink>().ToTable("AspNetRolesGroupsLink").HasKey(a => new { a.GroupId, a.RoleId });
            builder.Entity<AspNetUserGroup>().ToTable("AspNetUserGroups").HasKey(a => new { a.GroupId, a.UserId });
            // Inner joins give one row per group and linked role, so a group with no links yields
            // no row; being keyless and mapped to SQL, the set can only be read.
            builder.Entity<GroupRole>().HasNoKey().ToSqlQuery(
                "SELECT g.Name AS GroupName, r.Name AS RoleName FROM AspNetGroups g " +
                "JOIN AspNetRolesGroupsLink l ON l.GroupId = g.Id JOIN AspNetRoles r ON r.Id = l.RoleId");
        }

        /// <summary>
        /// Each access builds a new wrapper over the same context's DbSet, so anything added
        /// through it is tracked here and written by this context's SaveChanges.
        /// </summary>
        GenericDbSet<IAspNetGroups<string>> GroupsData.AspNetGroups => new GenericDbSet<IAspNetGroups<string>, AspNetGroup>(Set<AspNetGroup>());
        GenericDbSet<IAspNetRolesGroupsLink<string>> GroupsData.AspNetRolesGroupsLink => new GenericDbSet<IAspNetRolesGroupsLink<string>, AspNetRolesGroupsLink>(Set<AspNetRolesGroupsLink>());
        GenericDbSet<IAspNetUserGroups<string>> GroupsData.AspNetUserGroups => new GenericDbSet<IAspNetUserGroups<string>, AspNetUserGroup>(Set<AspNetUserGroup>());
        GenericDbSet<IAspNetGroupRoles> GroupsData.GroupRoles => new GenericDbSet<IAspNetGroupRoles, GroupRole>(Set<GroupRole>());
        GenericDbSet<IdentityUser<string>> GroupsData.Users => new GenericDbSet<IdentityUser<string>, IdentityUser<string>>(Users);
        GenericDbSet<IdentityRole<string>> GroupsData.Roles => new GenericDbSet<IdentityRole<string>, IdentityRole<string>>(Roles);
        GenericDbSet<IdentityRoleClaim<string>> GroupsData.RoleClaims => new GenericDbSet<IdentityRoleClaim<string>, IdentityRoleClaim<string>>(RoleClaims);
    }
}
