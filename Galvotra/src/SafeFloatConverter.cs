using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotra;

// This class follows the System.Text.Json behavior of just writing a `null`
// value if an invalid number is encountered. It is important to note that this behavior makes deserialization
// IN-CORRECT, since a `null` value is allowed to written where a `float` value is expected.
//
// However, this is much better than corrupting the datafile since `{"H": Infinite}` is an INVALID JSON value
// and JSON deserializers/parsers would fail to read and require you to fix the
// file by hand.
//
// But sadly, there is no built-in way to do this easily. Microsoft recommends making a custom converter that
// uses two special values to denote a `NaN` value inside a `.json` file. Those values are `[NaN, Infinity,
// -Infinity]` and `["NaN", "Infinity", "-Infinity"]`, given that you can mix them as long as they are
// arrays and the first element is a float.
//
// Here this method will be flat-out rejected since the invalid value or even the name of the property
// will be useless and impossible to get inside the file.

public class SafeFloatConverter : JsonConverter<float>
{
  public override float Read(
      ref Utf8JsonReader reader,
      Type typeToConvert,
      JsonSerializerOptions options)
  {
    // Only numeric tokens are accepted; a null written by Write for NaN or infinity is read back
    // as NaN.
    if (reader.TokenType == JsonTokenType.Null)
    {
      return float.NaN;
    }

    if (reader.TokenType != JsonTokenType.Number)
    {
      throw new JsonException();
    }

    return reader.GetSingle();
  }

  public override void Write(
      Utf8JsonWriter writer,
      float value,
      JsonSerializerOptions options)
  {
    // NaN and both infinities have no JSON number form, so they are written as null to keep the
    // file parseable.
    if (float.IsNaN(value) || float.IsInfinity(value))
    {
      writer.WriteNullValue();
      return;
    }

    writer.WriteNumberValue(value);
  }
}
