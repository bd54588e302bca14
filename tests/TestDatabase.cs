/*
 * Gives each test its own service provider on the example's registration over a private in-memory
 * SQLite connection, with shortcuts to seed groups, create users and build principals. The
 * constructor opens the connection before anything resolves, adds the test's registrations last so
 * they take precedence, and creates the schema. Every service is taken from one scope, so the
 * context, the managers and the transformation share state. Dispose releases the scope, then the
 * provider, then the connection, which drops the database. GuidDbContext gives a second key type
 * on a database of its own.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.AspNetCore.Security.AspNetGroups.Example;
using Talrenia.AspNetCore.Security.AspNetGroups.Helpers;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;
using Talrenia.Common.EFCore;
using GuidData = Talrenia.AspNetCore.Security.AspNetGroups.Data.IAspNetGroupsDbContext<System.Guid, System.Guid,
    Microsoft.AspNetCore.Identity.IdentityUser<System.Guid>, Microsoft.AspNetCore.Identity.IdentityRole<System.Guid>,
    Microsoft.AspNetCore.Identity.IdentityRoleClaim<System.Guid>>;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Tests
{
    /// <summary>
    /// A new SQLite database in memory behind the example's registration, with the test's own
    /// registrations added after it.
    /// </summary>
    sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// Stays open for the object's whole life, since closing it would discard the in-memory
        /// database.
        /// </summary>
        private readonly SqliteConnection connection = new SqliteConnection("DataSource=:memory:");
        private readonly ServiceProvider provider;
        private readonly IServiceScope scope;

        /// <summary>
        /// One scope for the whole test, so Db and every scoped service resolved here share one
        /// context.
        /// </summary>
        public IServiceProvider Services => scope.ServiceProvider;
        public IAspNetGroupsDbContext<string, string> Db { get; }
        /// <summary>
        /// Resolved on each access, but it is scoped, so every access within one TestDatabase gives
        /// the same manager.
        /// </summary>
        public UserManager<IdentityUser<string>> UserManager => Services.GetRequiredService<UserManager<IdentityUser<string>>>();

        public TestDatabase(Action<IServiceCollection> register = null)
        {
            connection.Open();
            var services = Program.AddGroups(new ServiceCollection(), connection);
            // Runs after AddGroups, so a test's registration of a service already registered
            // replaces it when resolved.
            register?.Invoke(services);
            provider = services.BuildServiceProvider();
            scope = provider.CreateScope();
            Db = Services.GetRequiredService<IAspNetGroupsDbContext<string, string>>();
            ((DbContext)Db).Database.EnsureCreated();
        }

        /// <summary>Creates the roles and links them, and only them, to the group.</summary>
        public void Link(string group, params string[] roles)
        {
            // A new helper on each call; the seeding test checks that a later helper still finds
            // what earlier ones saved.
            var helper = new UserRoleHelper<string, string>(Db);
            foreach (var role in roles)
            {
                helper.CreateUserRole(role);
            }
            helper.AssignAdministratorRoles(helper.CreateGroup(group));
        }

        public async Task<IdentityUser<string>> NewUser(string name)
        {
            var user = new IdentityUser<string>(name);
            // Goes through whichever user store is registered, so in the welcome test creation
            // passes through UserRoleAndGroupStoreBase.
            await UserManager.CreateAsync(user);
            return user;
        }

        public static ClaimsPrincipal Principal(string userId, params string[] roles)
        {
            // A non-empty authentication type makes the identity count as authenticated.
            var identity = new ClaimsIdentity("test");
            // A null id gives a principal without NameIdentifier, a case the transformations have
            // to leave unchanged.
            if (userId != null)
            {
                identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, userId));
            }
            foreach (var role in roles)
            {
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            }
            return new ClaimsPrincipal(identity);
        }

        public void Dispose()
        {
            // Released in reverse order of creation; the connection goes last, so the database
            // outlives every context that uses it.
            scope.Dispose();
            provider.Dispose();
            connection.Dispose();
        }
    }

    /// <summary>
    /// A Guid-keyed Identity context on its own SQLite database in memory. Only its users are
    /// handed on, which is all a transformation reads for a principal without role claims.
    /// </summary>
    sealed class GuidDbContext : IdentityDbContext<IdentityUser<Guid>, IdentityRole<Guid>, Guid>, IAspNetGroupsDbContext<Guid, Guid>
    {
        /// <summary>
        /// This context has its own connection string; opening the connection here keeps its
        /// in-memory database alive for the context's lifetime, and EnsureCreated builds the schema
        /// on it.
        /// </summary>
        public GuidDbContext() : base(new DbContextOptionsBuilder().UseSqlite("DataSource=:memory:").Options)
        {
            Database.OpenConnection();
            Database.EnsureCreated();
        }

        GenericDbSet<IdentityUser<Guid>> GuidData.Users => new GenericDbSet<IdentityUser<Guid>, IdentityUser<Guid>>(Users);
        GenericDbSet<IAspNetGroups<Guid>> GuidData.AspNetGroups => null;
        GenericDbSet<IAspNetRolesGroupsLink<Guid>> GuidData.AspNetRolesGroupsLink => null;
        GenericDbSet<IAspNetUserGroups<Guid>> GuidData.AspNetUserGroups => null;
        GenericDbSet<IAspNetGroupRoles> GuidData.GroupRoles => null;
        GenericDbSet<IdentityRole<Guid>> GuidData.Roles => null;
        GenericDbSet<IdentityRoleClaim<Guid>> GuidData.RoleClaims => null;
    }
}
