/*
 * Builds the linq2db mapping schema for the Galvotra database. A callback runs as each entity
 * descriptor is created and rewrites table and column names through GetSqlTableName and
 * GetSqlColName. Converters store ProcessingOp as text and AnyRequest as JSON text. A fluent block
 * sets the table and column names for record types whose attributes differ from the database.
 */
using System.Data.Common;
using System.Text.Json;
using LinqToDB;
using LinqToDB.Mapping;

namespace Galvotra.Db;

internal class GalvotraDbNamingConvention : MappingSchema
{
    public GalvotraDbNamingConvention()
    {
        // Column names are compared ordinally and without regard to case.
        ColumnNameComparer = StringComparer.OrdinalIgnoreCase;
        EntityDescriptorCreatedCallback = UpdateEntity;

        SetConverter<ProcessingOp, string>(x => x.ToString().ToSnakeCase(), ConversionType.ToDatabase);
        // Reading reverses the write by dropping underscores and parsing without case, so a stored
        // 'some_op' becomes 'someop' and matches a member named SomeOp. An unknown value makes
        // Enum.Parse throw.
        SetConverter<string, ProcessingOp>(x => Enum.Parse<ProcessingOp>(x.Replace("_", ""), true), ConversionType.FromDatabase);
        SetDefaultFromEnumType(typeof(ProcessingOp), typeof(string));

        // Empty or whitespace-only text reads as null instead of reaching the JSON deserializer,
        // and a null request is written back as null.
        SetConverter<string, AnyRequest?>(s => !string.IsNullOrWhiteSpace(s)
            ? JsonSerializer.Deserialize<AnyRequest>(s, Json.Options)
            : null, ConversionType.FromDatabase);
        SetConverter<AnyRequest?, string?>(r => r is not null
            ? JsonSerializer.Serialize<AnyRequest>(r, Json.Options)
            : null, ConversionType.ToDatabase);
        // Treats AnyRequest as a single column value, so the converters above apply to it.
        SetScalarType(typeof(AnyRequest));

        // Records whose attributes do not match the tables: the [Table] ones name other tables and map only their
        // key columns, and some columns carry other names.
        new FluentMappingBuilder(this)
            .Entity<UnitRecord>().HasTableName("unit").HasSchemaName(null!).IsColumnNotRequired()
                .Property(x => x.Channels).IsColumn().HasSkipOnInsert().HasSkipOnUpdate()
            .Entity<UnitChannelRecord>().HasTableName("unitChannel").HasSchemaName(null!).IsColumnNotRequired()
            .Entity<ProcessedSamplesRecord>().HasTableName("processedSamples").HasSchemaName(null!).IsColumnNotRequired()
                .Property(x => x.What).HasDataType(DataType.Text)
            .Entity<TagConfigRecord>().Property(x => x.TagCategoryId).HasColumnName("tagGroupId")
            .Entity<CmdRequestRecord>().Property(x => x.ReceiverNode).HasColumnName("receiverNode")
            .Entity<MeasurementSamplesRecord>().Property(x => x.UnitId).HasColumnName("uid")
            .Build();
    }

    private static void UpdateEntity(MappingSchema schema, IEntityChangeDescriptor descriptor)
    {
        descriptor.TableName = GetSqlTableName(descriptor.TableName);
        foreach (var column in descriptor.Columns)
        {
            column.ColumnName = GetSqlColName(column.ColumnName);
        }
    }

    public static string GetSqlTableName<T>() => GetSqlTableName(typeof(T).Name);

    public static string GetSqlTableName(string typeName)
    {
        var name = typeName.PascalToCamelCase();
        // Strips a trailing 'Record', so a camel-cased 'unitChannelRecord' gives the table name
        // 'unitChannel'.
        if (name.EndsWith("Record")) name = name[..^"Record".Length];
        return name;
    }

    public static string GetSqlColName(string name)
        => name.PascalToCamelCase();
}
