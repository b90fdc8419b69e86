/*
 * Signals an unsupported channel data type as a NotImplementedException; every constructor
 * prefixes its message with a fixed Russian description, adding a colon before any detail.
 */
namespace Galvotra;

/// <summary>
/// Ошибка при работе с моделью данных
/// </summary>
public class UnsupportedChannelDataTypeException : NotImplementedException
{
    public UnsupportedChannelDataTypeException() : base("не поддерживаемый тип данных канала")
    {
    }

    public UnsupportedChannelDataTypeException(string message) : base("не поддерживаемый тип данных канала: " + message)
    {
    }

    public UnsupportedChannelDataTypeException(string message, Exception inner) : base("не поддерживаемый тип данных канала: " + message, inner)
    {
    }

    /// <summary>
    /// Uses the type's full name as the detail text, passed through the single-string constructor.
    /// </summary>
    public UnsupportedChannelDataTypeException(Type type) : this(type.FullName)
    {
    }
}
