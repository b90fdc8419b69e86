namespace Galvotra;

/// <summary>The change a PostgreSQL table trigger reports (its TG_OP).</summary>
public enum TableAction
{
    UNKNOWN,
    INSERT,
    UPDATE,
    DELETE,
}
