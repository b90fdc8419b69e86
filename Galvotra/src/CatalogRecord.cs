/*
 * Holds one catalog entry as an immutable positional record, exposing its creation and last-update
 * times through the two timestamp interfaces.
 */
using System;
using static System.Math;

namespace Galvotra;

public record CatalogRecord(int Id,
                            CatalogType Type,
                            bool IsEditableByUser,
                            DateTimeOffset CreatedAt,
                            DateTimeOffset LastUpdatedAt,
                            string Cid,
                            string Name,
                            string Description) : IHaveCreateTimestamp, IHaveUpdateTimestamp;
