/*
 * Registers the group-aware Identity stores and claims transformation over an in-memory SQLite
 * database, seeds groups and roles, then drives UserManager, RoleManager and the transformation
 * and prints each result. AddGroups is the same registration the tests build on. A single
 * connection is opened before the provider is built and stays open for the whole run, because an
 * in-memory SQLite database is dropped when its last connection closes. Seeding, the role claim
 * and the users are written in that order, and each step saves before the next one reads.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.AspNetCore.Security.AspNetGroups.Helpers;
using Talrenia.AspNetCore.Security.AspNetGroups.Identity;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Example
{
    /// <summary>
    /// A caller of the library: registers its stores and claims transformation, seeds groups and
    /// roles in SQLite in memory, and prints what each store and transformation returns.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The registration an application makes: the data interface as the scoped context, the
        /// group stores for Identity, and the group expansion of role claims.
        /// </summary>
        public static IServiceCollection AddGroups(IServiceCollection services, SqliteConnection connection)
        {
            // UserManager and RoleManager take loggers, so logging has to be registered.
            services.AddLogging();
            // The context is registered under the data interface with ExampleDbContext behind it,
            // scoped by default; every context uses the passed connection, so they all see the
            // same in-memory data.
            services.AddDbContext<IAspNetGroupsDbContext<string, string>, ExampleDbContext>(options => options.UseSqlite(connection));
            // AddIdentityCore adds no stores of its own, so the two group stores given here are
            // what UserManager and RoleManager read and write.
            services.AddIdentityCore<IdentityUser<string>>()
                .AddRoles<IdentityRole<string>>()
                .AddUserStore<UserGroupStoreBase<string, string, IdentityUser<string>, IdentityRole<string>>>()
                .AddRoleStore<GroupRoleStoreBase<string, string, IdentityUser<string>, IdentityRole<string>>>();
            // Scoped, so the transformation resolved in a scope works with that scope's context.
            services.AddScoped<IClaimsTransformation, GroupRolesClaimsTransformationBase<string, string>>();
            return services;
        }

        public static async Task Main()
        {
            // The database exists only while this connection is open; the using keeps it open
            // until Main returns.
            using var connection = new SqliteConnection("DataSource=:memory:");
            connection.Open();
            using var provider = AddGroups(new ServiceCollection(), connection).BuildServiceProvider();
            using var scope = provider.CreateScope();
            var services = scope.ServiceProvider;
            // Resolved by interface; creating the schema needs the DbContext behind it, hence the
            // cast below.
            var db = services.GetRequiredService<IAspNetGroupsDbContext<string, string>>();
            ((DbContext)db).Database.EnsureCreated();

            // Admins get Read and Write; a second helper finds Read again and links it to Staff.
            var helper = new UserRoleHelper<string, string>(db);
            helper.CreateUserRole("Read");
            helper.CreateUserRole("Write");
            // Audit is created with false, which in the seeding test keeps such a role out of the
            // links AssignAdministratorRoles makes.
            helper.CreateUserRole("Audit", false);
            helper.AssignAdministratorRoles(helper.CreateGroup("Admins"));
            var staffHelper = new UserRoleHelper<string, string>(db);
            staffHelper.CreateUserRole("Read");
            staffHelper.AssignAdministratorRoles(staffHelper.CreateGroup("Staff"));
            Console.WriteLine($"Groups: {string.Join(", ", db.AspNetGroups.Select(a => a.Name))}");
            Console.WriteLine($"Roles: {string.Join(", ", db.Roles.Select(a => a.Name))}");
            // Read through the keyless GroupRole join: one entry for each group and linked role.
            Console.WriteLine($"Group roles: {string.Join(", ", db.GroupRoles.Select(a => a.GroupName + "->" + a.RoleName))}");

            // The role store loads its snapshot when first built, so the claims go in before.
            var roleClaim = db.RoleClaims.New();
            // The claim is tied to Read by key, looked up by name in the first helper's
            // dictionary.
            roleClaim.RoleId = helper.RoleIdDictionary["Read"];
            roleClaim.ClaimType = "permission";
            roleClaim.ClaimValue = "documents.read";
            db.RoleClaims.Add(roleClaim);
            db.SaveChanges();

            var userManager = services.GetRequiredService<UserManager<IdentityUser<string>>>();
            // Only the user name is set here; the key comes from the generation configured in the
            // context when the user is inserted.
            var alice = new IdentityUser<string>("alice");
            var bob = new IdentityUser<string>("bob");
            await userManager.CreateAsync(alice);
            await userManager.CreateAsync(bob);
            // With UserGroupStoreBase the names passed as roles are group names, so these calls
            // write group memberships; the tests expect an unknown name to throw.
            await userManager.AddToRoleAsync(alice, "Admins");
            await userManager.AddToRoleAsync(alice, "Staff");
            await userManager.AddToRoleAsync(bob, "Staff");

            foreach (var user in new[] { alice, bob })
            {
                // GetRolesAsync gives back the group names, not the roles linked to those groups.
                Console.WriteLine($"Roles of {user.UserName}: {string.Join(", ", await userManager.GetRolesAsync(user))}");
            }
            Console.WriteLine($"Users in Staff: {string.Join(", ", (await userManager.GetUsersInRoleAsync("Staff")).Select(a => a.UserName))}");
            Console.WriteLine($"alice in Admins: {await userManager.IsInRoleAsync(alice, "Admins")}; bob in Admins: {await userManager.IsInRoleAsync(bob, "Admins")}");

            var roleManager = services.GetRequiredService<RoleManager<IdentityRole<string>>>();
            var read = await roleManager.FindByNameAsync("Read");
            Console.WriteLine($"Role found by name: {read.Name}, claims: {string.Join(", ", (await roleManager.GetClaimsAsync(read)).Select(a => a.Type + "=" + a.Value))}");

            var factory = services.GetRequiredService<IUserClaimsPrincipalFactory<IdentityUser<string>>>();
            var transformation = services.GetRequiredService<IClaimsTransformation>();
            foreach (var user in new[] { alice, bob })
            {
                // The factory puts the user's group names in as role claims, and the
                // transformation then adds the roles linked to those groups.
                var principal = await transformation.TransformAsync(await factory.CreateAsync(user));
                // Claim types are URIs, so only the part after the last slash is printed.
                Console.WriteLine($"Claims of {user.UserName}: {string.Join(", ", principal.Claims.Select(a => a.Type.Split('/').Last() + "=" + a.Value))}");
            }

            // Removing alice from Staff deletes only that membership, so she keeps Admins.
            await userManager.RemoveFromRoleAsync(alice, "Staff");
            Console.WriteLine($"Roles of alice after leaving Staff: {string.Join(", ", await userManager.GetRolesAsync(alice))}");
        }
    }
}
