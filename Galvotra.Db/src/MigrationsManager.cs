/*
 * Loads the SQL migration files of a directory in name order and applies, on a PostgreSQL
 * connection, those that come after the last name recorded in its migrations table. Load must run
 * first and only once. It fills a list, which keeps the order, and a map keyed by name, and the
 * read-only list and dictionary members expose both. Applying reads the last applied name,
 * GetMissingMigrations turns it into the remaining tail of the list, and each migration is applied
 * in turn until one fails.
 */
using System.Collections;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace Galvotra.Db;

internal class MigrationsManager : IReadOnlyList<Migration>, IReadOnlyDictionary<string, Migration>
{
    private readonly List<Migration> migrations = [];
    private readonly Dictionary<string, Migration> migrationsMap = [];

    public void Load(string migrationsDir)
    {
        // A second Load is refused once any migration is held, so the list and map are not filled
        // twice.
        if (migrations.Count > 0)
            throw new InvalidOperationException("Migrations have been loaded already.");

        // Only files named with eight characters, an underscore and a .sql extension count, and
        // sorting by that name fixes the order in which they are applied.
        foreach (var migration in Directory.EnumerateFiles(migrationsDir, "????????_*.sql")
                     .OrderBy(path => Path.GetFileNameWithoutExtension(path))
                     .Select(path => new Migration(path)))
        {
            migrations.Add(migration);
            // Dictionary.Add throws on a repeated name, so two files carrying the same migration
            // name stop the load.
            migrationsMap.Add(migration.Name, migration);
        }

        // An empty directory is an error, and since the list stays empty, Load may be called
        // again.
        if (migrations.Count == 0)
            throw new ArgumentException("no migrations found in the given directory");
    }

    /// <summary>
    /// Apply all missing migrations.
    /// </summary>
    /// <returns>The number of migrations applied.</returns>
    public int ApplyMissing(DbConnection conn)
    {
        var lastMigrationName = GetLastAppliedMigrationName(conn);
        int appliedMigrationCount = 0;
        // Migrations run in list order. The first failure is written to standard error and ends
        // the loop without rethrowing, so the return value counts only the migrations applied
        // before it.
        foreach (var missingMigration in GetMissingMigrations(lastMigrationName))
        {
            try
            {
                missingMigration.Apply(conn);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error during applying migration {missingMigration.Name}: {ex}");
                break;
            }

            Console.Error.WriteLine("Applied migration " + missingMigration.Name);
            appliedMigrationCount++;
        }

        return appliedMigrationCount;
    }

    public async Task<int> ApplyMissingAsync(DbConnection conn, CancellationToken cancellationToken = default)
    {
        var lastMigrationName = await GetLastAppliedMigrationNameAsync(conn, cancellationToken);
        int count = 0;
        foreach (var migration in GetMissingMigrations(lastMigrationName))
        {
            try
            {
                await migration.ApplyAsync(conn, cancellationToken);
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"Error during applying migration {migration.Name}: {ex}");
                break;
            }

            await Console.Error.WriteLineAsync("Applied migration " + migration.Name);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Gets the name of the last migration applied to the database.
    /// <br/>
    /// Returns <see langword="null"/> if the migrations table is missing.
    /// </summary>
    /// <remarks>
    /// If a connection to PG could not be established, a blocking request is made (ie. no retries).
    /// </remarks>
    public static string? GetLastAppliedMigrationName(DbConnection conn)
    {
        try
        {
            using var migrationCmd = conn.CreateCommand();
            // OFFSET COUNT(*) - 1 skips to the last row in name order: with three rows it skips
            // two and returns the third name. With no rows the offset is -1, which PostgreSQL
            // rejects.
            migrationCmd.CommandText = "SELECT name FROM migrations ORDER BY name LIMIT 1 OFFSET (SELECT COUNT(*) FROM migrations) - 1";

            return migrationCmd.ExecuteScalar() as string;
        }
        catch (PostgresException ex) when (ex.SqlState is PostgresErrorCodes.UndefinedTable
                                               or PostgresErrorCodes.InvalidRowCountInResultOffsetClause)
        {
            return null;
        }
    }

    /// <inheritdoc cref="GetLastAppliedMigrationName(DbConnection)"/>
    public static async Task<string?> GetLastAppliedMigrationNameAsync(DbConnection conn,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var migrationCmd = conn.CreateCommand();
            migrationCmd.CommandText = "SELECT name FROM migrations ORDER BY name LIMIT 1 OFFSET (SELECT COUNT(*) FROM migrations) - 1";

            return await migrationCmd.ExecuteScalarAsync(cancellationToken) as string;
        }
        catch (PostgresException ex) when (ex.SqlState is PostgresErrorCodes.UndefinedTable
                                               or PostgresErrorCodes.InvalidRowCountInResultOffsetClause)
        {
            return null;
        }
    }

    private List<Migration> GetMissingMigrations(string? lastMigrationName = null)
    {
        // Null or empty means no migration has run, so the whole list is returned, the same
        // instance and not a copy.
        if (string.IsNullOrEmpty(lastMigrationName))
            return migrations; // no migrations could have been applied

        var lastMigrationIndex = migrations.FindIndex(m => m.Name == lastMigrationName);
        // A recorded name that no loaded file carries throws, and no point to resume from is
        // guessed.
        if (lastMigrationIndex == -1)
            throw new ArgumentException("Invalid migration name.", nameof(lastMigrationName));

        if (lastMigrationIndex == migrations.Count - 1)
            return []; // up to date

        // Returns the entries after the last applied one. With five migrations and index 2
        // applied, Slice(3, 2) yields indexes 3 and 4.
        return migrations.Slice(lastMigrationIndex + 1,
            migrations.Count - (lastMigrationIndex + 1));
    }

    /// <summary>
    /// Indexes follow the sorted load order, while name lookups reach the same migrations through
    /// the map.
    /// </summary>
    public Migration this[int index] => ((IReadOnlyList<Migration>)migrations)[index];

    public Migration this[string name] => ((IReadOnlyDictionary<string, Migration>)migrationsMap)[name];

    public int Count => ((IReadOnlyCollection<Migration>)migrations).Count;

    public IEnumerator<Migration> GetEnumerator() => ((IEnumerable<Migration>)migrations).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)migrations).GetEnumerator();
    public bool ContainsKey(string key) => ((IReadOnlyDictionary<string, Migration>)migrationsMap).ContainsKey(key);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out Migration value)
        => ((IReadOnlyDictionary<string, Migration>)migrationsMap).TryGetValue(key, out value);

    public IEnumerable<string> Keys => ((IReadOnlyDictionary<string, Migration>)migrationsMap).Keys;
    public IEnumerable<Migration> Values => ((IReadOnlyDictionary<string, Migration>)migrationsMap).Values;

    IEnumerator<KeyValuePair<string, Migration>> IEnumerable<KeyValuePair<string, Migration>>.GetEnumerator()
        => ((IEnumerable<KeyValuePair<string, Migration>>)migrationsMap).GetEnumerator();
}
