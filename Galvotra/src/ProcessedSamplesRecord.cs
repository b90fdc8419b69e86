/*
 * The table name is left to the LinqToDB default, and only Result gets an explicit column name and
 * may be null.
 */
using LinqToDB.Mapping;

namespace Galvotra;

[Table(Schema = "Galvotra")]
public record ProcessedSamplesRecord(
    long SamplesId,
    ProcessingOp What,
    Guid ProcessedBy,
    [property: Column(Name = "result")]
    float[]? Result
);
