/*
 * Holds one backend parameter's identity, route item, optional value, fault state and reason as an
 * immutable positional record.
 */
using System.Collections.Immutable;
using System.Data.Common;
using Microsoft.Extensions.Configuration;

namespace Galvotra.Diagnostics;

public sealed record LegacyUnmappedBackendParameterItem(int BackendParameterId, String Name, String ProcessorName, int RouteItemId, Double? Value, FaultState State, String Reason);
