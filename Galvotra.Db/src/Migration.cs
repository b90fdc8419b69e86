/*
 * Applies one migration file. The file's SQL and the insert of its name into the migrations table
 * run in one transaction, so if either fails neither is committed. Name is the file name without
 * its extension.
 */
using System.Data.Common;

namespace Galvotra.Db;

/// <summary>
/// One schema migration file (NNNNNNNN_name.sql), applied in a transaction and recorded in the migrations table.
/// </summary>
internal class Migration(string path)
{
    public string Name { get; } = Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Synchronous wrapper that blocks the calling thread until the async apply completes.
    /// </summary>
    public void Apply(DbConnection conn) => ApplyAsync(conn).GetAwaiter().GetResult();

    public async Task ApplyAsync(DbConnection conn, CancellationToken cancellationToken = default)
    {
        var sql = await File.ReadAllTextAsync(path, cancellationToken);
        await using var transaction = await conn.BeginTransactionAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        // The same command, still bound to the transaction, is reused to record the name as a
        // parameter.
        cmd.CommandText = "INSERT INTO migrations (name) VALUES (@name)";
        var nameParam = cmd.CreateParameter();
        nameParam.ParameterName = "name";
        nameParam.Value = Name;
        cmd.Parameters.Add(nameParam);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
