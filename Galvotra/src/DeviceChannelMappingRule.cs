/*
 * Maps one device address to a tag, turning the free-text type and category names into typed
 * values and checking them. The data type name is parsed once when the record is built, while the
 * category is looked up on each access. Validate reports blank or unrecognized fields.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Galvotra.Tags;

namespace Galvotra;

public record DeviceChannelMappingRule(
    string Name,
    string DeviceAddr,
    string DataTypeName,
    string CategoryName,
    List<string> Subtags = null
)
    : IValidatableObject {
    /// <summary>
    /// Matching ignores case. Every integer width, signed or not, becomes Int, and float and double
    /// become Float. A null or unknown name such as "int32" gives null, which Validate reports.
    /// </summary>
    TagValueType valueType = DataTypeName?.ToLowerInvariant() switch {
        "bool" => TagValueType.Bool,
        "byte" => TagValueType.Int,
        "sbyte" => TagValueType.Int,
        "short" => TagValueType.Int,
        "ushort" => TagValueType.Int,
        "int" => TagValueType.Int,
        "uint" => TagValueType.Int,
        "long" => TagValueType.Int,
        "ulong" => TagValueType.Int,
        "float" => TagValueType.Float,
        "double" => TagValueType.Float,
        "string" => TagValueType.String,
        "duration" => TagValueType.Duration,
        "timestamp" => TagValueType.Timestamp,
        _ => null
    };

    [JsonIgnore]
    public TagCategory Category => EnumLikeBase<TagCategory>.LookupByCode(this.CategoryName);

    [JsonIgnore]
    public string TagAddr => this.CategoryName + " MapAddr \"" + this.DeviceAddr + "\"";

    [JsonIgnore]
    public TagValueType ValueType => this.valueType;


    /// <summary>
    /// Each error is tied to its member name. Type and category are checked for blankness first, so
    /// the "not recognized" error only comes for non-blank values. Subtags are not checked.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext) {
        if (string.IsNullOrWhiteSpace(this.Name))
            yield return new ValidationResult("Пустое имя тега/канала", ["Name"]);

        if (string.IsNullOrWhiteSpace(this.DeviceAddr))
            yield return new ValidationResult("Пустой адрес", ["DeviceAddr"]);

        if (string.IsNullOrWhiteSpace(this.DataTypeName))
            yield return new ValidationResult("Пустой тип данных", ["DataTypeName"]);
        else if (this.ValueType == null)
            yield return new ValidationResult(
                "Тип данных не распознан: «" + this.DataTypeName + "»",
                ["DataTypeName"]);

        if (string.IsNullOrWhiteSpace(this.CategoryName))
            yield return new ValidationResult(
                "Категория не указана",
                ["CategoryName"]);
        else if (this.Category == null)
            yield return new ValidationResult(
                "Категория тега не распознана: «" + this.CategoryName + "»",
                ["CategoryName"]);
    }
}
