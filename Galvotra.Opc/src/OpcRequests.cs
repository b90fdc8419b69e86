using Microsoft.Extensions.Logging;

namespace Galvotra.Opc;

public sealed record class UaMapDef ( string NodeId, string Address );

public sealed record class WriteTagRequest(string NodeId, object Value) : PluginMessage;
public sealed record class ReadTagRequest( string NodeId ) : PluginMessage;
public sealed record class ReadTagResponse( string NodeId, object Value ) : PluginMessage;

/// <summary>
/// NodeIds is a plain IEnumerable, so a lazy sequence could be re-evaluated each time it is
/// enumerated.
/// </summary>
public sealed record class SubscriptionRequest( IEnumerable<string> NodeIds ) : PluginMessage;

public sealed record class DefinitionsRequest( IEnumerable<UaNodeDef> Nodes ) : PluginMessage;
public sealed record class MappingRequest( IEnumerable<UaMapDef> Map ) : PluginMessage;

public sealed record class BrowsingResponse( IEnumerable<UaNodeDef> Nodes ) : PluginMessage;

/// <summary>
/// Запрос на листинг дерева тегов (browse). По сути это команда плагину:
///  - рекурсивно обойти дерево от StartNodeId
///  - отдачу разбить на страницы по PageSize (чтобы не таранить OPC-сервер и не умирать по памяти)
///  - вернуть BrowsingResponse для текущей страницы + ContinuationToken для следующей
/// </summary>
public sealed record class ListTagsRequest(
     string ContinuationToken,
     string StartNodeId    = "i=85",
     bool   FetchAll        = false,
     bool   IncludeValues   = true,
     int    PageSize        = 200,
     int    MaxDepth        = 10,
     int[]? NamespaceFilter = null,
     int    ReadBatchSize   = 100,
     int    ReferencesLimit = 0,
     string ReferencesMode  = "parent"
)
: PluginMessage
{
    /// <summary>
    /// Shared full-browse request. ContinuationToken is null here despite its non-nullable type, so
    /// any code reading it must handle null. Repeating StartNodeId keeps it equal to the parameter
    /// default.
    /// </summary>
    public static ListTagsRequest All { get; } = new ( ContinuationToken: null!, StartNodeId: "i=85", FetchAll: true );
}
