namespace Galvotra;

/// <summary>Names the PostgreSQL table this record's table inherits from.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UsablePostgreSqlInheritsAttribute(string tableName) : Attribute
{
    public string TableName { get; } = tableName;
    public string? SchemaName { get; set; }
}
