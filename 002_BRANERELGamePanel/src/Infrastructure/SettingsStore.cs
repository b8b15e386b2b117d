namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>Réglages du panneau : des paires clé → texte dans la table <c>settings</c>.</summary>
public sealed class SettingsStore(Database db)
{
    /// <summary>La valeur enregistrée, null quand la clé n'existe pas.</summary>
    public string? Get(string key)
    {
        using var conn = db.Open();
        return conn.Scalar("SELECT value FROM settings WHERE key = $k;", ("$k", key)) as string;
    }

    public void Set(string key, string value)
    {
        using var conn = db.Open();
        conn.Execute("INSERT INTO settings (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value;",
            ("$k", key), ("$v", value));
    }

    public void Remove(string key)
    {
        using var conn = db.Open();
        conn.Execute("DELETE FROM settings WHERE key = $k;", ("$k", key));
    }
}
