/*
 * Declares two ways to list a server's variable tags from a start node. Both take the same depth,
 * namespace, batch and reference options. The first also takes a page size and a continuation
 * token and returns the next token with its page. The second takes neither and returns only the
 * list.
 */
using Opc.Ua;
using Opc.Ua.Client;

namespace Galvotra.Opc.Ua.Client.Infrastructure;

internal interface ISdkBrowsing
{
    Task<(IReadOnlyList<UaListServerTagsItem> Tags, string? NextContinuationToken)>
    ListTagsAsync(
        string startNodeId,
        bool includeValues,
        int pageSize,
        string? continuationToken,
        int maxDepth,
        int[] namespaceFilter,
        int readBatchSize,
        bool includeReferences,
        string referencesMode,
        int referencesLimit,
        CancellationToken ct);

    Task<IReadOnlyList<UaListServerTagsItem>>
    ListTagsAsync(
        string startNodeId,
        bool includeValues,
        int maxDepth,
        int[] namespaceFilter,
        int readBatchSize,
        bool includeReferences,
        string referencesMode,
        int referencesLimit,
        CancellationToken ct);
}
