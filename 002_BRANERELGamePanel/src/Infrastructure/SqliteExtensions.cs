using Microsoft.Data.Sqlite;

namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>
/// Raccourcis SQLite : une requête, ses paramètres <c>$nom</c>, le résultat.
/// Une valeur nulle est passée comme NULL.
/// </summary>
public static class SqliteExtensions
{
    /// <summary>Exécute une commande ; renvoie le nombre de lignes touchées.</summary>
    public static int Execute(this SqliteConnection conn, string sql, params (string Name, object? Value)[] p)
    {
        using var cmd = Command(conn, null, sql, p);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Comme l'autre, dans la transaction donnée.</summary>
    public static int Execute(this SqliteTransaction tx, string sql, params (string Name, object? Value)[] p)
    {
        using var cmd = Command(tx.Connection!, tx, sql, p);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Première colonne de la première ligne ; null sans ligne (ou valeur NULL).</summary>
    public static object? Scalar(this SqliteConnection conn, string sql, params (string Name, object? Value)[] p)
    {
        using var cmd = Command(conn, null, sql, p);
        var value = cmd.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>La première ligne passée à <paramref name="map"/>, ou null sans ligne.</summary>
    public static T? QuerySingle<T>(this SqliteConnection conn, string sql, Func<SqliteDataReader, T> map,
        params (string Name, object? Value)[] p) where T : class
    {
        using var cmd = Command(conn, null, sql, p);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? map(reader) : null;
    }

    /// <summary>La colonne nommée, null quand elle vaut NULL.</summary>
    public static string? GetNullableString(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static SqliteCommand Command(SqliteConnection conn, SqliteTransaction? tx, string sql,
        (string Name, object? Value)[] p)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (name, value) in p)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
}
