/*
 * Exercises the group library end to end, each test on a fresh in-memory SQLite database: seeding
 * through UserRoleHelper, the role store through RoleManager, both user stores through
 * UserManager, and the flat and nested claims transformations. Each test builds a TestDatabase and
 * seeds it with Link or the helper. It then checks results both through the Identity managers and
 * by reading the data interface's sets directly. The transformation tests also check that a second
 * pass adds no claims, and that principals without a known user come back unchanged.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Security.AspNetGroups.Constants;
using Talrenia.AspNetCore.Security.AspNetGroups.Helpers;
using Talrenia.AspNetCore.Security.AspNetGroups.Identity;
using Xunit;

namespace Talrenia.AspNetCore.Security.AspNetGroups.Tests
{
    /// <summary>
    /// One test per store, helper and transformation. The role store and both transformations
    /// keep static caches, so only one test builds a RoleManager and each test uses its own
    /// group names.
    /// </summary>
    public class AspNetGroupsTests
    {
        [Fact]
        public void Seeding_CreatesEachNameOnce_AndLinksAdminRolesOnce()
        {
            using var database = new TestDatabase();
            var helper = new UserRoleHelper<string, string>(database.Db);
            var read = helper.CreateUserRole("Read");
            // Asking for the same role name twice has to return the same key, not create a second
            // role.
            Assert.Equal(read, helper.CreateUserRole("Read"));
            // Note is created with false; the link assertion below shows that such a role is then
            // not linked to the group.
            helper.CreateUserRole("Note", false);
            var group = helper.CreateGroup("SeedAdmins");
            Assert.Equal(group, helper.CreateGroup("SeedAdmins"));
            helper.AssignAdministratorRoles(group);
            // A second assignment must add no second link; the single-link assertion below checks
            // this.
            helper.AssignAdministratorRoles(group);
            // A later helper finds what the first one saved.
            Assert.Equal(read, new UserRoleHelper<string, string>(database.Db).CreateUserRole("Read"));

            // Role names are stored normalized to upper case; they are sorted so the check does
            // not depend on row order.
            Assert.Equal(new[] { "NOTE", "READ" }, database.Db.Roles.Select(a => a.NormalizedName).OrderBy(a => a).ToArray());
            Assert.Single(database.Db.AspNetGroups);
            // Only Read is linked, because Note was created with false.
            var link = Assert.Single(database.Db.AspNetRolesGroupsLink);
            Assert.Equal((group, read), (link.GroupId, link.RoleId));
        }

        [Fact]
        public async Task RoleStore_FindsRoleByName_WithItsClaims()
        {
            using var database = new TestDatabase();
            var helper = new UserRoleHelper<string, string>(database.Db);
            // New gives an untracked RoleClaim of the mapped class; it is added and saved before
            // the RoleManager is resolved.
            var claim = database.Db.RoleClaims.New();
            claim.RoleId = helper.CreateUserRole("Auditor");
            claim.ClaimType = "permission";
            claim.ClaimValue = "audit";
            database.Db.RoleClaims.Add(claim);
            helper.CreateUserRole("Plain");
            database.Db.SaveChanges();

            var roleManager = database.Services.GetRequiredService<RoleManager<IdentityRole<string>>>();
            // A lower-case lookup still finds Auditor, so the match is made on the normalized
            // name.
            var role = await roleManager.FindByNameAsync("auditor");
            Assert.Equal("Auditor", role.Name);
            var roleClaim = Assert.Single(await roleManager.GetClaimsAsync(role));
            Assert.Equal(("permission", "audit"), (roleClaim.Type, roleClaim.Value));
            // A role without claims gives an empty list, and an unknown name gives null rather
            // than an exception.
            Assert.Empty(await roleManager.GetClaimsAsync(await roleManager.FindByNameAsync("Plain")));
            Assert.Null(await roleManager.FindByNameAsync("Missing"));
        }

        [Fact]
        public async Task UserGroupStore_TreatsGroupsAsRoles()
        {
            using var database = new TestDatabase();
            // Staff is linked to Read and Admins to Write; to this user store, Staff and Admins
            // are the roles, while Read and Write are not.
            database.Link("Staff", "Read");
            database.Link("Admins", "Write");
            var user = await database.NewUser("alice");
            var userManager = database.UserManager;

            Assert.True((await userManager.AddToRoleAsync(user, "Staff")).Succeeded);
            // An unknown group throws InvalidOperationException rather than returning a failed
            // result, and the message carries the normalized name.
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => userManager.AddToRoleAsync(user, "Missing"));
            Assert.Contains("MISSING", missing.Message);
            // Only the group name comes back, not Read, which is linked to it.
            Assert.Equal(new[] { "Staff" }, await userManager.GetRolesAsync(user));
            Assert.True(await userManager.IsInRoleAsync(user, "Staff"));
            Assert.False(await userManager.IsInRoleAsync(user, "Admins"));
            Assert.Equal("alice", Assert.Single(await userManager.GetUsersInRoleAsync("Staff")).UserName);

            // Leaving a group the user is not in fails and keeps the other membership.
            Assert.False((await userManager.RemoveFromRoleAsync(user, "Admins")).Succeeded);
            // Read straight from the membership table, so the Staff row is seen to survive the
            // failed removal.
            Assert.Single(database.Db.AspNetUserGroups);

            Assert.True((await userManager.RemoveFromRoleAsync(user, "Staff")).Succeeded);
            Assert.Empty(await userManager.GetRolesAsync(user));
            Assert.Empty(database.Db.AspNetUserGroups);
        }

        [Fact]
        public async Task UserRoleAndGroupStore_MergesDirectAndGroupRoles_AndJoinsWelcome()
        {
            // Registered after AddGroups, so this store replaces the group-only user store when
            // IUserStore is resolved.
            using var database = new TestDatabase(services => services
                .AddScoped<IUserStore<IdentityUser<string>>, UserRoleAndGroupStoreBase<string, string, IdentityUser<string>, IdentityRole<string>>>());
            database.Link("Welcome", "Reader");
            // Editor is a role with no group; bob is never added to Welcome, yet the assertions
            // below expect him to hold its role Reader.
            new UserRoleHelper<string, string>(database.Db).CreateUserRole("Editor");
            var user = await database.NewUser("bob");
            var userManager = database.UserManager;

            Assert.True((await userManager.AddToRoleAsync(user, "Editor")).Succeeded);
            // Direct and group roles come back merged into one list.
            Assert.Equal(new[] { "Editor", "Reader" }, await userManager.GetRolesAsync(user));
            Assert.True(await userManager.IsInRoleAsync(user, "Editor"));
            // A group grants its linked roles; the group's own name is no role.
            Assert.True(await userManager.IsInRoleAsync(user, "Reader"));
            Assert.False(await userManager.IsInRoleAsync(user, "Welcome"));
            Assert.Equal("bob", Assert.Single(await userManager.GetUsersInRoleAsync("Reader")).UserName);

            // Reader comes only through Welcome, yet removing it succeeds and it no longer
            // appears.
            Assert.True((await userManager.RemoveFromRoleAsync(user, "Reader")).Succeeded);
            Assert.Equal(new[] { "Editor" }, await userManager.GetRolesAsync(user));
        }

        [Fact]
        public async Task GroupRolesTransformation_AddsGroupRolesOnce()
        {
            using var database = new TestDatabase();
            // One group with two linked roles.
            database.Link("ClaimAdmins", "ClaimRead", "ClaimWrite");
            var user = await database.NewUser("carol");
            var transformation = database.Services.GetRequiredService<IClaimsTransformation>();

            // The principal carries the group and an unrelated role, Plain; the linked roles are
            // added beside both, and Plain is kept as it is.
            var principal = await transformation.TransformAsync(TestDatabase.Principal(user.Id, "ClaimAdmins", "Plain"));
            Assert.Equal(new[] { "ClaimAdmins", "ClaimRead", "ClaimWrite", "Plain" }, Roles(principal));
            // An expanded principal is marked with this claim set to "1", and a second pass must
            // add nothing, which the claim count checks.
            Assert.Equal("1", principal.FindFirst(UserClaims.GroupsExpandedClaim).Value);
            var count = principal.Claims.Count();
            Assert.Equal(count, (await transformation.TransformAsync(principal)).Claims.Count());

            await AssertUnchangedWithoutKnownUser(transformation);

            // A Guid user key is read from the claim too.
            using var guidDb = new GuidDbContext();
            // The Guid id is set before saving and reaches the principal in string form, so the
            // transformation has to read it back as a Guid to find the user.
            var guidUser = new IdentityUser<Guid>("erin") { Id = Guid.NewGuid() };
            guidDb.Users.Add(guidUser);
            guidDb.SaveChanges();
            // Built directly on GuidDbContext, whose sets other than Users are null; with no role
            // claims the principal is still marked as expanded.
            var guidPrincipal = await new GroupRolesClaimsTransformationBase<Guid, Guid>(guidDb).TransformAsync(TestDatabase.Principal(guidUser.Id.ToString()));
            Assert.Equal("1", guidPrincipal.FindFirst(UserClaims.GroupsExpandedClaim).Value);
        }

        [Fact]
        public async Task NestedGroupRolesTransformation_FollowsGroupsInGroups()
        {
            using var database = new TestDatabase(services => services
                .AddScoped<IClaimsTransformation, NestedGroupRolesClaimsTransformationBase<string, string>>());
            // NestOuter's only role, NestInner, is also the name of a group linked to NestDeep, so
            // reaching NestDeep means following a group used as a role.
            database.Link("NestOuter", "NestInner");
            database.Link("NestInner", "NestDeep");
            var user = await database.NewUser("dave");
            var transformation = database.Services.GetRequiredService<IClaimsTransformation>();

            // The lower-case group name still matches; it stays as given, while the roles found
            // come in their stored spelling.
            var principal = await transformation.TransformAsync(TestDatabase.Principal(user.Id, "nestouter"));
            Assert.Equal(new[] { "NestDeep", "NestInner", "nestouter" }, Roles(principal));
            // The nested transformation writes "false" to the marker claim, unlike the flat one,
            // yet a second pass still adds nothing.
            Assert.Equal("false", principal.FindFirst(UserClaims.GroupsExpandedClaim).Value);
            var count = principal.Claims.Count();
            Assert.Equal(count, (await transformation.TransformAsync(principal)).Claims.Count());

            await AssertUnchangedWithoutKnownUser(transformation);
        }

        private static string[] Roles(ClaimsPrincipal principal)
        {
            // Values are sorted so the assertions do not depend on the order of claims.
            return principal.FindAll(ClaimTypes.Role).Select(a => a.Value).OrderBy(a => a).ToArray();
        }

        private static async Task AssertUnchangedWithoutKnownUser(IClaimsTransformation transformation)
        {
            // One principal has no NameIdentifier and one has an id that matches no user; both
            // must keep their claim count even though they carry a role named like a group.
            foreach (var principal in new[] { TestDatabase.Principal(null, "ClaimAdmins"), TestDatabase.Principal("nobody", "ClaimAdmins") })
            {
                var count = principal.Claims.Count();
                Assert.Equal(count, (await transformation.TransformAsync(principal)).Claims.Count());
            }
        }
    }
}
