/*
 * Drops an index when created and runs its create statement again when disposed. Wrapping a bulk
 * data migration in a using block therefore runs it without the index, then rebuilds the index
 * afterwards.
 */
using System.Data.Common;

namespace Galvotra.Db;

/// <summary>
/// Удаляет индекс перед массовым data-migration и восстанавливает определение
/// через оставленный вызывающим кодом command.
/// </summary>
internal sealed class MigrationIndexDropRestore : IDisposable
{
    private readonly DbCommand createCmd;

    private MigrationIndexDropRestore(DbCommand createCmd)
    {
        this.createCmd = createCmd;
    }

    public static MigrationIndexDropRestore Create(DbConnection conn, string dropSql, string createSql)
    {
        var createCommand = conn.CreateCommand();
        createCommand.CommandText = createSql;

        var dropCommand = conn.CreateCommand();
        dropCommand.CommandText = dropSql;
        // The drop runs synchronously inside Create, so the index is already gone when the
        // instance is returned.
        dropCommand.ExecuteNonQuery();

        return new MigrationIndexDropRestore(createCommand);
    }

    public async ValueTask DisposeAsync()
    {
        // The index is rebuilt only here, so an instance that is never disposed leaves the index
        // dropped.
        await createCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
        => DisposeAsync().GetAwaiter().GetResult();
}
