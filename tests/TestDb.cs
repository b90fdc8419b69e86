using Npgsql;
using Galvotra.Db;

namespace Galvotra.Tests;

/// <summary>
/// A fresh database on the local PostgreSQL (role galvotra/galvotra), dropped on Dispose. <see cref="Open"/> gives
/// a started <see cref="Database"/> on it, which migrates it; <see cref="Exec"/> and <see cref="Scalar{T}"/> run SQL
/// with positional parameters ($1, $2, …).
/// </summary>
public sealed class TestDb : IDisposable
{
    public const string Host = "127.0.0.1", Login = "galvotra", Password = "galvotra";
    public const ushort Port = 5432;

    public string Name { get; } = "galvotra_t_" + Guid.NewGuid().ToString("N")[..12];

    private static readonly Lazy<bool> migrationsPlaced = new(PlaceMigrations);

    public TestDb()
    {
        _ = migrationsPlaced.Value;
        using var conn = Connect("postgres");
        using var cmd = new NpgsqlCommand($"CREATE DATABASE {Name}", conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The migrations are looked for beside the process, which here is the dotnet host: copy them there, each
    /// through a rename, so that other test processes read whole files.
    /// </summary>
    private static bool PlaceMigrations()
    {
        var target = AppConfig.GetMigrationsDirectory();
        var source = Path.Combine(AppContext.BaseDirectory,
            Path.GetRelativePath(Path.GetDirectoryName(Environment.ProcessPath)!, target));
        if (Path.GetFullPath(source) == Path.GetFullPath(target))
            return true;
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source, "*.sql"))
        {
            var dest = Path.Combine(target, Path.GetFileName(file));
            if (File.Exists(dest) && File.ReadAllText(dest) == File.ReadAllText(file))
                continue;
            var temp = $"{dest}.{Guid.NewGuid():N}";
            File.Copy(file, temp);
            File.Move(temp, dest, true);
        }
        return true;
    }

    public NpgsqlConnection Connect(string? dbname = null)
    {
        var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = Host, Port = Port, Database = dbname ?? Name, Username = Login, Password = Password, Pooling = false,
        }.ConnectionString);
        conn.Open();
        return conn;
    }

    public Database Open()
    {
        var db = new Database(Host, Port, Name, Login, Password);
        db.Init();
        db.GetActiveDevices(); // waits until connected and migrated
        return db;
    }

    public int Exec(string sql, params object?[] args)
    {
        using var conn = Connect();
        return Command(conn, sql, args).ExecuteNonQuery();
    }

    public T Scalar<T>(string sql, params object?[] args)
    {
        using var conn = Connect();
        return (T)Command(conn, sql, args).ExecuteScalar()!;
    }

    private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object?[] args)
    {
        var cmd = new NpgsqlCommand(sql, conn);
        foreach (var arg in args)
            cmd.Parameters.Add(new NpgsqlParameter { Value = arg ?? DBNull.Value });
        return cmd;
    }

    /// <summary>Drops the database; an autovacuum worker on it can refuse the first tries, and a database left over is harmless.</summary>
    public void Dispose()
    {
        for (int attempt = 0; attempt < 5; attempt++, Thread.Sleep(200))
        {
            try
            {
                using var conn = Connect("postgres");
                using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Name} WITH (FORCE)", conn);
                cmd.ExecuteNonQuery();
                return;
            }
            catch (PostgresException) { }
        }
    }
}
