namespace Galvotra.Aspects;

/// <summary>
/// Marks a method whose start, end and failure are logged through the class's logger at Trace level
/// (withResult: the result is logged too; Exit = false: no "finished" line). The logging itself is written out in
/// the method bodies that need it.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
public class LogAttribute(bool withResult = true) : Attribute
{
    public bool WithResult { get; } = withResult;
    public bool Exit { get; set; } = true;
}

/// <summary>As <see cref="LogAttribute"/>, at Debug level with the argument values.</summary>
public class LogDebugAttribute(bool withResult = true) : LogAttribute(withResult);

/// <summary>As <see cref="LogAttribute"/>, at Information level.</summary>
public class LogInfoAttribute(bool withResult = true) : LogAttribute(withResult);
