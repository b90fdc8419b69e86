// Stand-in for the OPC Foundation UA .NET Standard SDK (packages OPCFoundation.NetStandard.Opc.Ua.Core, .Client
// and .Configuration, not served on NuGet): only the members Galvotra.Opc.Ua.Client calls and those
// Galvotra.Opc.Ua.Server needs. Client and server speak JSON lines over TCP on the opc.tcp host:port (see Wire),
// not the OPC UA binary protocol, and carry no security: certificates, security modes and user identities are
// accepted and ignored. The server (Opc.Ua.Server.LoopbackServer) holds real nodes and values; browse, read,
// write and subscriptions act on its address space.
using System.Globalization;

namespace Opc.Ua;

/// <summary>A node id in the text forms "i=85", "ns=2;i=100" and "ns=2;s=Name".</summary>
public sealed record NodeId(ushort NamespaceIndex, object Identifier)
{
    public NodeId(uint value) : this(0, value) { }

    public static NodeId Parse(string text)
    {
        ushort ns = 0;
        // Only numeric (i=) and string (s=) identifiers are parsed here; the SDK's NodeId.Parse
        // also accepts the GUID (g=) and opaque (b=) forms, which this stub rejects with
        // BadNodeIdInvalid.
        if (text.StartsWith("ns=") && text.IndexOf(';') is var semi and > 0)
            (ns, text) = (ushort.Parse(text[3..semi], CultureInfo.InvariantCulture), text[(semi + 1)..]);
        return text.StartsWith("i=") ? new NodeId(ns, uint.Parse(text[2..], CultureInfo.InvariantCulture))
             : text.StartsWith("s=") ? new NodeId(ns, text[2..])
             : throw new ServiceResultException(StatusCodes.BadNodeIdInvalid);
    }

    public override string ToString() => (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + (Identifier is uint ? "i=" : "s=") + Identifier;
}

public sealed class ExpandedNodeId(NodeId nodeId)
{
    readonly NodeId nodeId = nodeId;
    public ushort NamespaceIndex => nodeId.NamespaceIndex;
    /// <summary>
    /// The namespace table is ignored and the wrapped id comes back as it is; the SDK consults the
    /// table to turn a namespace URI into an index, and an id here never carries a URI.
    /// </summary>
    public static NodeId ToNodeId(ExpandedNodeId id, NamespaceTable namespaceTable) => id.nodeId;
    public static implicit operator ExpandedNodeId(NodeId id) => new(id);
    public override string ToString() => nodeId.ToString();
}

public class NamespaceTable;

public static class ObjectIds
{
    public static readonly NodeId ObjectsFolder = new(85u);
}

public static class ReferenceTypeIds
{
    public static readonly NodeId HierarchicalReferences = new(33u), Organizes = new(35u), HasComponent = new(47u);
}

public readonly record struct StatusCode(uint Code)
{
    public static bool IsGood(StatusCode code) => code.Code >> 30 == 0;
    public static bool IsBad(StatusCode code) => code.Code >> 31 == 1;
    public static implicit operator StatusCode(uint code) => new(code);
}

public static class StatusCodes
{
    public const uint Good = 0, Bad = 0x80000000, BadWaitingForInitialData = 0x80320000, BadNodeIdInvalid = 0x80330000,
        BadNodeIdUnknown = 0x80340000, BadAttributeIdInvalid = 0x80350000, BadNotWritable = 0x803B0000,
        BadNotSupported = 0x803D0000, BadTypeMismatch = 0x80740000, BadNotConnected = 0x808A0000;
}

public class ServiceResultException(StatusCode statusCode) : Exception($"OPC UA status 0x{statusCode.Code:X8}")
{
    public StatusCode StatusCode { get; } = statusCode;
}

/// <summary>The built-in types; a data type node i=N (N up to 25) stands for BuiltInType N, BaseDataType (i=24) for Variant.</summary>
public enum BuiltInType { Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime, NodeId = 17, Variant = 24 }

public static class TypeInfo
{
    internal static readonly Dictionary<BuiltInType, Type> SystemTypes = new()
    {
        [BuiltInType.Boolean] = typeof(bool), [BuiltInType.SByte] = typeof(sbyte), [BuiltInType.Byte] = typeof(byte),
        [BuiltInType.Int16] = typeof(short), [BuiltInType.UInt16] = typeof(ushort), [BuiltInType.Int32] = typeof(int),
        [BuiltInType.UInt32] = typeof(uint), [BuiltInType.Int64] = typeof(long), [BuiltInType.UInt64] = typeof(ulong),
        [BuiltInType.Float] = typeof(float), [BuiltInType.Double] = typeof(double), [BuiltInType.String] = typeof(string),
        [BuiltInType.DateTime] = typeof(DateTime), [BuiltInType.NodeId] = typeof(NodeId),
    };

    public static BuiltInType GetBuiltInType(NodeId dataType)
        => dataType is { NamespaceIndex: 0, Identifier: uint id and <= 25 } ? (BuiltInType)id : BuiltInType.Null;

    /// <summary>Converts a value to the type (invariant culture); Null and Variant keep it as it is.</summary>
    public static object? Cast(object? source, BuiltInType targetType)
        => source is null || !SystemTypes.TryGetValue(targetType, out var type) || type == typeof(NodeId) ? source
         : Convert.ChangeType(source, type, CultureInfo.InvariantCulture);

    internal static BuiltInType Of(object? value)
        => value is null ? BuiltInType.Null
         : SystemTypes.FirstOrDefault(p => p.Value == value.GetType()).Key is var t and not BuiltInType.Null ? t
         : throw new ServiceResultException(StatusCodes.BadNotSupported);
}

/// <summary>A value of a built-in type; any other type cannot be stored (BadNotSupported).</summary>
public readonly struct Variant(object? value)
{
    public object? Value { get; } = value;
    /// <summary>
    /// The SDK's Variant also holds arrays, byte strings and many other types; here any value whose
    /// type is not in TypeInfo.SystemTypes throws BadNotSupported as soon as it is constructed.
    /// </summary>
    internal BuiltInType Type { get; } = TypeInfo.Of(value);
}

public sealed class DataValue
{
    public DataValue() { }
    public DataValue(Variant value) => WrappedValue = value;
    public Variant WrappedValue { get; set; }
    public object? Value => WrappedValue.Value;
    public StatusCode StatusCode { get; set; }
    /// <summary>DateTime.MinValue (Kind Unspecified) when the value has none.</summary>
    public DateTime SourceTimestamp { get; set; }
}

public static class Attributes
{
    public const uint Value = 13, DataType = 14, AccessLevel = 17;
}

/// <summary>
/// Only Object and Variable of the SDK's node classes exist here, so a mask naming the SDK's other
/// classes (methods, types, views) matches nothing.
/// </summary>
[Flags]
public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2 }
public enum BrowseDirection { Forward, Inverse }
public enum BrowseResultMask { None = 0, All = 63 }
public enum TimestampsToReturn { Source, Server, Both, Neither }

public class RequestHeader;
public class ViewDescription;
public class StringCollection : List<string>;
public class StatusCodeCollection : List<StatusCode>;
public class DataValueCollection : List<DataValue>;
public class WriteValueCollection : List<WriteValue>;
public class BrowseDescriptionCollection : List<BrowseDescription>;
public class BrowseResultCollection : List<BrowseResult>;
public class ReferenceDescriptionCollection : List<ReferenceDescription>;
public class EndpointDescriptionCollection : List<EndpointDescription>;

public class ReadValueIdCollection : List<ReadValueId>
{
    public ReadValueIdCollection() { }
    public ReadValueIdCollection(IEnumerable<ReadValueId> items) : base(items) { }
}

public class ReadValueId { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } }
public class WriteValue { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } public DataValue Value { get; set; } }
public class ReadResponse { public DataValueCollection Results { get; set; } = []; }
public class WriteResponse { public StatusCodeCollection Results { get; set; } = []; }
public class BrowseResponse { public BrowseResultCollection Results { get; set; } = []; }
public class BrowseResult { public ReferenceDescriptionCollection References { get; set; } = []; }

public class BrowseDescription
{
    public NodeId NodeId { get; set; }
    public BrowseDirection BrowseDirection { get; set; }
    public NodeId? ReferenceTypeId { get; set; }
    public bool IncludeSubtypes { get; set; }
    public uint NodeClassMask { get; set; }
    public uint ResultMask { get; set; }
}

public record QualifiedName(string Name);
public record LocalizedText(string Text);

public class ReferenceDescription
{
    public NodeClass NodeClass { get; set; }
    public ExpandedNodeId NodeId { get; set; }
    public QualifiedName BrowseName { get; set; }
    public LocalizedText DisplayName { get; set; }
    public NodeId ReferenceTypeId { get; set; }
    public bool IsForward { get; set; }
}

public static class ClientBase
{
    public static void ValidateResponse(System.Collections.IList response, System.Collections.IList request)
    {
        if (response.Count != request.Count)
            throw new ServiceResultException(StatusCodes.Bad);
    }
}

// Configuration, endpoints and identities: carried, not acted on (no security here).
public enum ApplicationType { Server, Client }
public enum MessageSecurityMode { Invalid, None, Sign, SignAndEncrypt }
public static class SecurityPolicies { public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None"; }

public class ApplicationConfiguration
{
    public string ApplicationName { get; set; }
    public string ApplicationUri { get; set; }
    public ApplicationType ApplicationType { get; set; }
    public SecurityConfiguration SecurityConfiguration { get; set; }
    public TransportQuotas TransportQuotas { get; set; }
    public ClientConfiguration ClientConfiguration { get; set; }
    /// <summary>
    /// Does nothing in this stub; the SDK's validation checks the configuration and its certificate
    /// settings and can throw on an invalid one.
    /// </summary>
    public Task ValidateAsync(ApplicationType applicationType, CancellationToken ct = default) => Task.CompletedTask;
}

public class SecurityConfiguration
{
    public CertificateIdentifier ApplicationCertificate { get; set; }
    public CertificateTrustList TrustedPeerCertificates { get; set; }
    public CertificateTrustList TrustedIssuerCertificates { get; set; }
    public CertificateStoreIdentifier RejectedCertificateStore { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
}

public class CertificateStoreIdentifier { public string StoreType { get; set; } public string StorePath { get; set; } }
public class CertificateTrustList : CertificateStoreIdentifier;
public class CertificateIdentifier : CertificateStoreIdentifier { public string SubjectName { get; set; } }
public class TransportQuotas { public int OperationTimeout { get; set; } = 120000; }
public class ClientConfiguration { public int DefaultSessionTimeout { get; set; } }

public class EndpointConfiguration
{
    public int OperationTimeout { get; set; }
    public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration)
        => new() { OperationTimeout = applicationConfiguration.TransportQuotas?.OperationTimeout ?? 120000 };
}

public class EndpointDescription
{
    public string EndpointUrl { get; set; }
    public MessageSecurityMode SecurityMode { get; set; }
    public string SecurityPolicyUri { get; set; }
}

public class ConfiguredEndpointCollection;

public class ConfiguredEndpoint(ConfiguredEndpointCollection? collection, EndpointDescription description, EndpointConfiguration configuration)
{
    public EndpointDescription Description { get; } = description;
    public EndpointConfiguration Configuration { get; } = configuration;
}

/// <summary>The loopback server has one endpoint, without security, at the URL it is asked on.</summary>
public sealed class DiscoveryClient : IDisposable
{
    readonly Uri url;
    DiscoveryClient(Uri url) => this.url = url;
    public static DiscoveryClient Create(Uri discoveryUrl, EndpointConfiguration configuration) => new(discoveryUrl);
    /// <summary>
    /// No request is sent: the SDK asks the server at the URL for its endpoints, while this stub
    /// answers with the one unsecured endpoint even when nothing listens there.
    /// </summary>
    public Task<EndpointDescriptionCollection> GetEndpointsAsync(StringCollection? profileUris, CancellationToken ct = default)
        => Task.FromResult<EndpointDescriptionCollection>([new() { EndpointUrl = url.ToString(), SecurityMode = MessageSecurityMode.None, SecurityPolicyUri = SecurityPolicies.None }]);
    public void Dispose() { }
}

public interface IUserIdentity;
public class UserIdentityToken;
public class AnonymousIdentityToken : UserIdentityToken;

public class UserIdentity : IUserIdentity
{
    /// <summary>
    /// Both constructors drop their arguments, so the user name, password or token is never stored
    /// or sent, unlike the SDK's UserIdentity, which keeps the token for session activation.
    /// </summary>
    public UserIdentity(string userName, byte[] password) { }
    public UserIdentity(UserIdentityToken token) { }
}
