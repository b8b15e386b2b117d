using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRANEREL.Tests;

public class AccountRulesTests
{
    private const string Password = "motdepasse-long";

    [Fact]
    public void User_names_are_unique_ignoring_case_and_the_first_admin_only_once()
    {
        using var p = new TempPanel();
        var users = new UserStore(p.Db);
        var fallback = new RoleStore(p.Db).Get(RoleStore.FallbackRoleId)!;

        Assert.NotNull(users.CreateFirstAdmin("Alice", Password));
        Assert.Null(users.CreateFirstAdmin("Other", Password));
        Assert.Null(users.Create("ALICE", Password, fallback));
        Assert.Equal("user", users.Create("bob", Password, fallback)!.Role);
    }

    [Fact]
    public void Role_rules_keep_the_administrator_and_a_role_in_use()
    {
        using var p = new TempPanel();
        var users = new UserStore(p.Db);
        var roles = new RoleStore(p.Db);

        Assert.Equal("Un type porte déjà ce nom.", roles.Create("administrateur", []).Error);
        Assert.StartsWith("Droit inconnu", roles.Create("Modos", ["panel.nope"]).Error);
        Assert.NotNull(roles.Update(RoleStore.AdminRoleId, "Chefs", []));
        Assert.NotNull(roles.Delete(RoleStore.AdminRoleId));

        var role = roles.Create("Modos", [Perm.BackupManage]).Role!;
        Assert.Equal(new[] { Perm.Backup, Perm.BackupManage, Perm.View }, role.Permissions.Order());
        var bob = users.Create("bob", Password, role)!;
        Assert.Contains("utilisé par 1 compte", roles.Delete(role.Id));
        users.Delete(bob.Id);
        Assert.Null(roles.Delete(role.Id));
        Assert.Null(roles.Get(role.Id));
    }

    [Fact]
    public void Community_edition_blocks_every_account_past_one_but_never_an_admin()
    {
        using var p = new TempPanel();
        var users = new UserStore(p.Db);
        var roles = new RoleStore(p.Db);
        var license = new LicenseManager(p.Settings, new LicenseServerClient(), NullLogger<LicenseManager>.Instance);
        var limit = new UserLimit(users, roles, license);
        var admin = users.CreateFirstAdmin("alice", Password)!;
        var fallback = roles.Get(RoleStore.FallbackRoleId)!;
        var bob = users.Create("bob", Password, fallback)!;
        var carol = users.Create("carol", Password, fallback)!;

        Assert.Equal(("Community", 1), (license.Current.Edition, license.Current.MaxUsers));
        Assert.Equal(new[] { bob.Id, carol.Id }, limit.Blocked().Order());
        Assert.False(limit.IsBlocked(admin));
    }

    [Fact]
    public void Setup_token_lives_until_the_first_account()
    {
        using var p = new TempPanel();
        var users = new UserStore(p.Db);
        SetupTokenService Start()
        {
            var s = new SetupTokenService(p.Paths, users, NullLogger<SetupTokenService>.Instance);
            s.EnsureIfNeeded();
            return s;
        }

        Assert.True(Start().IsPending);
        var token = File.ReadAllText(p.Paths.SetupTokenFile);
        var restarted = Start();
        Assert.Equal(token, File.ReadAllText(p.Paths.SetupTokenFile));
        Assert.True(restarted.Validate($"  {token.ToLowerInvariant()} "));
        Assert.False(restarted.Validate("0123456789ABCDEF01234567"));
        restarted.Consume();
        Assert.False(restarted.Validate(token));
        Assert.False(File.Exists(p.Paths.SetupTokenFile));

        File.WriteAllText(p.Paths.SetupTokenFile, token);
        users.CreateFirstAdmin("alice", Password);
        Assert.False(Start().IsPending);
        Assert.False(File.Exists(p.Paths.SetupTokenFile));
    }
}
