namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>Journal d'audit : qui a fait quoi, quand et d'où (table <c>audit_log</c>).</summary>
public sealed class AuditLog(Database db)
{
    /// <param name="userId">Null for what the panel does on its own.</param>
    public void Write(long? userId, string action, string? detail, string? ip = null)
    {
        using var conn = db.Open();
        conn.Execute("INSERT INTO audit_log (at, user_id, action, detail, ip) VALUES ($at, $u, $a, $d, $ip);",
            ("$at", DateTime.UtcNow.ToString("O")), ("$u", userId), ("$a", action), ("$d", detail), ("$ip", ip));
    }
}
