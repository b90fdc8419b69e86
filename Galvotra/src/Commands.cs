/*
 * Declares the request payload wrapper and a response base that carries optional error messages.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

// ReSharper disable InconsistentNaming
namespace Galvotra;


public record AnyRequest(
    MeasurementRequest MeasurementRequest,
    RmsRequest RmsRequest,
    TagWriteRequest TagWriteRequest,
    TrendRequest TrendRequest);

public record ResponseBase(IReadOnlyList<string>? Errors = null)
{
    /// <summary>
    /// Wraps a single error in a one-item list.
    /// </summary>
    public ResponseBase(string error) : this([error])
    {
    }

    /// <summary>
    /// Left out of JSON when null, so a response with no errors has no errors field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Errors { get; init; } = Errors;
}
