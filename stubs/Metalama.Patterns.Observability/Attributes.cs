// Stand-in for the Metalama.Patterns.Observability package (not served): its attributes only, as plain
// markers. The aspect's generated change notification is not reproduced; classes that need it raise it themselves.
namespace Metalama.Patterns.Observability;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class ObservableAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field)]
public sealed class NotObservableAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
public sealed class ConstantAttribute : Attribute;
