/*
 * Lists the kinds of operation the OPC UA client plugin handles.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Galvotra.Opc;

public enum OpcUaClientOpKind { ReadTag, WriteTag, Subscription, Browse, DefineNodes, 
    Mapping, Status, ListTags, TagUpdate }
