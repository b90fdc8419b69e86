namespace Galvotra;

/// <summary>
/// A body carried between the hub and a plugin. On the wire it is named by its type without the
/// Request/Response/Message suffix: ReadTagRequest and ReadTagResponse are "ReadTag".
/// </summary>
public abstract record PluginMessage
{
    public virtual string GetMessageName()
    {
        var name = GetType().Name;
        foreach (var suffix in (string[])["Request", "Response", "Message"])
            if (name.EndsWith(suffix, StringComparison.Ordinal))
                return name[..^suffix.Length];
        return name;
    }
}

/// <summary>The request was done; StatusMessage may tell more.</summary>
public sealed record PluginOkMessage(string? StatusMessage = null) : PluginMessage
{
    public override string GetMessageName() => "OK";
}

/// <summary>The request failed; the reply is named "ERROR".</summary>
public sealed record PluginErrorMessage(string Message) : PluginMessage
{
    public override string GetMessageName() => "ERROR";

    public static PluginErrorMessage InvalidOp(string op) => new($"Invalid op: {op}");
    public static PluginErrorMessage FromException(Exception ex) => new(ex.Message);
    public static PluginErrorMessage FromException(string text, Exception ex) => new($"{text}: {ex.Message}");
}
