/*
 * Checks the panel database's schema and its delete rules through a temporary panel (TempPanel)
 * and the real stores. The first test migrates an empty file, writes a user and a role, and
 * migrates again. It then expects the rows and the seeded roles to be intact, and selects the
 * named columns of instances, backups and ftp_accounts. The second test links a user, a role and
 * two instances to grants, schedules, mods, FTP accounts and recovery codes. It then deletes them
 * and expects the dependent rows to disappear and new ids to be larger than the deleted ones.
 */
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Scheduling;
using BRANEREL.GamePanel.Workshop;

namespace BRANEREL.Tests;

public class DatabaseTests
{
    [Fact]
    public void Migrate_creates_the_schema_and_runs_again_on_a_migrated_file()
    {
        // With migrate set to false, this test makes the first Migrate call itself, on a file that
        // has no schema yet.
        using var p = new TempPanel(migrate: false);
        p.Db.Migrate();
        var users = new UserStore(p.Db);
        var admin = users.CreateFirstAdmin("alice", "motdepasse-long")!;
        new RoleStore(p.Db).Create("Modos", [Perm.Control]);

        // A second Migrate over an already migrated file must not fail, drop rows or seed the
        // default roles twice, and the assertions below check all three.
        p.Db.Migrate();

        var roles = new RoleStore(p.Db);
        // Three names are expected: the two seeded roles and "Modos". Order() sorts them, so the
        // order List returns does not matter.
        Assert.Equal(new[] { "Administrateur", "Modos", "Utilisateur" }, roles.List().Select(r => r.Name).Order());
        Assert.True(roles.AdminRole.IsAdmin);
        Assert.False(roles.Get(RoleStore.FallbackRoleId)!.IsAdmin);
        Assert.Equal(admin, users.FindById(admin.Id));
        // The columns the stores that are not built yet (instances, backups, FTP) read.
        using var c = p.Db.Open();
        // A SELECT that names a missing column throws, so each of these statements fails the test
        // if migration left out one of its columns. The rows themselves are never read.
        c.Execute("SELECT id, name, game, path, game_port, query_port, rcon_port, rcon_password, hostname, join_password, admin_password, max_players, map, auto_restart, start_with_panel, created_at FROM instances;");
        c.Execute("SELECT id, file_name, instance_id, instance_name, kind, label, map, created_at, size_bytes, summary FROM backups;");
        c.Execute("SELECT id, instance_id, username, password_hash, read_only, disabled, created_at, last_login_at, last_login_ip FROM ftp_accounts;");
    }

    [Fact]
    public void Rows_of_a_user_role_or_instance_go_with_it_and_ids_are_not_reused()
    {
        using var p = new TempPanel();
        var users = new UserStore(p.Db);
        var roles = new RoleStore(p.Db);
        var access = new InstanceAccess(p.Db, roles);
        var role = roles.Create("Modos", [Perm.Control]).Role!;
        var bob = users.Create("bob", "motdepasse-long", role)!;
        // There are two instances so that deleting the first can be shown to leave the grant on
        // the second.
        long first = p.AddInstance("a"), second = p.AddInstance("b");
        access.Replace(bob.Id, [first, second]);
        var schedules = new ScheduleStore(p.Db);
        var rule = schedules.Insert(first, "restart", [1], ["04:00"], [5], "", true);
        // A rule with no message is kept with an empty one.
        Assert.Equal("", schedules.Insert(second, "stop", [2], ["05:00"], [], null, true).Message);
        schedules.AddEvent(first, rule.Id, "run");
        var mods = new ModStore(p.Db);
        mods.Upsert(42, "Mod", "@mod", 1, "", 1);
        mods.ReplaceForInstance(first, [(42L, false)]);
        using (var c = p.Db.Open())
        {
            c.Execute("INSERT INTO ftp_accounts (instance_id, username, password_hash, created_at) VALUES ($i, 'ftp', 'h', 'now');", ("$i", first));
            c.Execute("INSERT INTO recovery_codes (user_id, code_hash) VALUES ($u, 'h');", ("$u", bob.Id));
            // The instance is deleted with raw SQL rather than through a store, so only the
            // database's own rules can remove the rows asserted empty below.
            c.Execute("DELETE FROM instances WHERE id = $i;", ("$i", first));
        }

        Assert.Equal(new[] { second }, access.ForUser(bob.Id));
        Assert.Empty(schedules.ForInstance(first));
        Assert.Empty(schedules.Events(first));
        Assert.Empty(mods.ForInstance(first));
        Assert.Equal(0, p.Count("SELECT COUNT(*) FROM ftp_accounts;"));

        users.Delete(bob.Id);
        // Deleting the user must remove both its grants and its recovery codes, so the sum of the
        // two counts must be zero.
        Assert.Equal(0, p.Count("SELECT COUNT(*) FROM instance_grants;") + p.Count("SELECT COUNT(*) FROM recovery_codes;"));
        // The role is deleted with Delete returning null, and its permission rows must go with it.
        Assert.Null(roles.Delete(role.Id));
        Assert.Equal(0, p.Count("SELECT COUNT(*) FROM role_permissions WHERE role_id = $r;", ("$r", role.Id)));

        using (var c = p.Db.Open()) c.Execute("DELETE FROM instances WHERE id = $i;", ("$i", second));
        // After the highest id is deleted, the next instance must still get a new id. For example,
        // with first = 1 and second = 2, "c" gets 3, not 2.
        Assert.Equal(second + 1, p.AddInstance("c"));
        // Roles follow the same rule: a role created after "Modos" is deleted gets a larger id.
        Assert.True(roles.Create("Autres", []).Role!.Id > role.Id);
    }
}
