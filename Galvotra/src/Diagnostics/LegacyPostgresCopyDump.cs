/*
 * Reads a PostgreSQL plain-text dump and keeps only its COPY data blocks. Each "COPY public.table
 * (columns)" header opens a block. Every line up to the "\." terminator is split on tabs,
 * unescaped and stored as a row under that table. All rows of a block share the header's
 * column-name-to-position map. Typed accessors on a row look a value up by column name and parse
 * it with the invariant culture, returning null when the column is missing, the value is NULL, or
 * parsing fails. Table names match case-insensitively, and a table seen in several blocks
 * accumulates rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace Galvotra.Diagnostics;

internal sealed class LegacyPostgresCopyDump
{
    private readonly Dictionary<string, List<LegacyPostgresCopyRow>> rows = new( StringComparer.OrdinalIgnoreCase );

    public Dictionary<string, int> TableCounts { get; } = new( StringComparer.OrdinalIgnoreCase );

    public IReadOnlyList<LegacyPostgresCopyRow> Rows( string table )
        => rows.TryGetValue( table, out var values ) ? values : new List<LegacyPostgresCopyRow>();

    public static LegacyPostgresCopyDump Read( TextReader reader )
    {
        var result = new LegacyPostgresCopyDump();
        string? line;
        while( (line = reader.ReadLine()) is not null )
        {
            // Any line that is not a COPY header, such as schema statements, is skipped.
            if( !TryParseCopyHeader( line, out var table, out var columns ) )
                continue;

            if( !result.rows.ContainsKey( table ) )
                result.rows[ table ] = new List<LegacyPostgresCopyRow>();
            if( !result.TableCounts.ContainsKey( table ) )
                result.TableCounts[ table ] = 0;

            // Stops at "\." or at end of input, so a truncated block keeps the rows read so far.
            // An empty data line becomes a row with one empty field.
            while( (line = reader.ReadLine()) is not null && line != "\\." )
            {
                result.TableCounts[ table ]++;
                result.rows[ table ].Add( new LegacyPostgresCopyRow( columns, SplitCopyLine( line ) ) );
            }
        }

        return result;
    }

    private static bool TryParseCopyHeader(
        string line,
        out string table,
        out IReadOnlyDictionary<string, int> columns )
    {
        const string prefix = "COPY public.";
        table = string.Empty;
        columns = new ReadOnlyDictionary<string, int>( new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase ) );
        if( !line.StartsWith( prefix, StringComparison.Ordinal ) )
            return false;

        // Example: "COPY public.route_item (id, \"name\") FROM stdin;" gives table "route_item"
        // and columns id→0, name→1.
        var openParen = line.IndexOf( '(', prefix.Length );
        var closeParen = line.IndexOf( ')', openParen + 1 );
        if( openParen < 0 || closeParen < 0 )
            return false;

        table = line[ prefix.Length..openParen ].Trim();
        // A duplicate column name makes ToDictionary throw, which aborts Read.
        var dict = line[ (openParen + 1)..closeParen ]
            .Split( ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries )
            .Select( ( name, index ) => ( Name: NormalizeColumnName( name ), Index: index ) )
            .ToDictionary( x => x.Name, x => x.Index, StringComparer.OrdinalIgnoreCase );
        columns = new ReadOnlyDictionary<string, int>( dict );
        // If the table name is blank, the header is rejected; its data lines then fail the header
        // test and are skipped.
        return !string.IsNullOrWhiteSpace( table );
    }

    private static string NormalizeColumnName( string value )
    {
        var trimmed = value.Trim();
        // Removes one pair of surrounding double quotes only; quotes inside the name are left as
        // they are.
        return trimmed.Length >= 2 && trimmed[ 0 ] == '"' && trimmed[ ^1 ] == '"'
            ? trimmed[ 1..^1 ]
            : trimmed;
    }

    private static string?[] SplitCopyLine( string line )
    {
        // COPY escapes tabs inside values as \t, so every raw tab is a field separator.
        var raw = line.Split( '\t' );
        var result = new string?[ raw.Length ];
        for( var i = 0; i < raw.Length; i++ )
            result[ i ] = DecodeCopyField( raw[ i ] );
        return result;
    }

    private static string? DecodeCopyField( string value )
    {
        // The NULL check compares the whole raw field, so an escaped "\\N" decodes to the text \N,
        // not null.
        if( value == @"\N" )
            return null;

        if( value.IndexOf( '\\', StringComparison.Ordinal ) < 0 )
            return value;

        var builder = new System.Text.StringBuilder( value.Length );
        for( var i = 0; i < value.Length; i++ )
        {
            var ch = value[ i ];
            // A lone trailing backslash is copied as is.
            if( ch != '\\' || i + 1 >= value.Length )
            {
                builder.Append( ch );
                continue;
            }

            var next = value[ ++i ];
            switch( next )
            {
                case 't': builder.Append( '\t' ); break;
                case 'n': builder.Append( '\n' ); break;
                case 'r': builder.Append( '\r' ); break;
                case 'b': builder.Append( '\b' ); break;
                case 'f': builder.Append( '\f' ); break;
                case 'v': builder.Append( '\v' ); break;
                case '\\': builder.Append( '\\' ); break;
                // Escapes not listed, such as octal or hex forms, keep their backslash and are not
                // decoded.
                default:
                    builder.Append( '\\' ).Append( next );
                    break;
            }
        }

        return builder.ToString();
    }
}

internal sealed class LegacyPostgresCopyRow
{
    private readonly IReadOnlyDictionary<string, int> columns;
    private readonly string?[] values;

    public LegacyPostgresCopyRow( IReadOnlyDictionary<string, int> columns, string?[] values )
    {
        this.columns = columns;
        this.values = values;
    }

    /// <summary>
    /// A missing column, or an index past the end of a short line, gives null instead of throwing.
    /// </summary>
    public string? Text( string name )
        => columns.TryGetValue( name, out var index ) && index >= 0 && index < values.Length
            ? values[ index ]
            : null;

    /// <summary>
    /// Null or non-numeric text fails TryParse and returns null.
    /// </summary>
    public int? Int( string name )
        => int.TryParse( Text( name ), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value )
            ? value
            : null;

    public long? Long( string name )
        => long.TryParse( Text( name ), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value )
            ? value
            : null;

    public double? Double( string name )
        => double.TryParse( Text( name ), NumberStyles.Float, CultureInfo.InvariantCulture, out var value )
            ? value
            : null;

    /// <summary>
    /// Accepts PostgreSQL's t/f and common spellings, case-insensitively; any other text gives
    /// null.
    /// </summary>
    public bool? Bool( string name )
    {
        var value = Text( name );
        if( string.IsNullOrWhiteSpace( value ) )
            return null;
        return value.Trim().ToLowerInvariant() switch
        {
            "true" or "t" or "yes" or "y" or "1" => true,
            "false" or "f" or "no" or "n" or "0" => false,
            _ => null
        };
    }

    /// <summary>
    /// The type is qualified because this member's name hides it. With AssumeLocal, text without an
    /// offset is read as local time, and text with an offset is converted to local time.
    /// </summary>
    public DateTime? DateTime( string name )
        => System.DateTime.TryParse( Text( name ), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value )
            ? value
            : null;
}
