using System;
using System.Text;

namespace Galvotra;

public static class StringExtensions
{
  public static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

  public static string PascalToCamelCase(this string str)
  {
    // Only the first character changes; "URLValue" becomes "uRLValue".
    if (string.IsNullOrEmpty(str) || char.IsLower(str[0])) return str;

    return char.ToLowerInvariant(str[0]) + str.Substring(1);
  }

  public static string ToSnakeCase(this string str)
  {
    // https://stackoverflow.com/a/71530711
    if (string.IsNullOrEmpty(str)) return str;

    // Twice the length is the worst case when every character after the first gains an underscore.
    var builder = new StringBuilder(str.Length * 2);
    builder.Append(char.ToLowerInvariant(str[0]));

    // Every uppercase letter after the first gets its own underscore, so "HTTPCode" becomes
    // "h_t_t_p_code".
    for (var i = 1; i < str.Length; i++)
      if (char.IsUpper(str[i]))
      {
        builder.Append('_');
        builder.Append(char.ToLowerInvariant(str[i]));
      }
      else
      {
        builder.Append(str[i]);
      }

    return builder.ToString();
  }

  // https://stackoverflow.com/a/4405876
  public static string Capitalize(this string str)
  {
    if (string.IsNullOrEmpty(str)) return str;
    // Strings starting with a digit or symbol are returned unchanged.
    if (!char.IsLetter(str[0])) return str;
    if (char.IsUpper(str[0])) return str;
    return char.ToUpper(str[0]) + str.Substring(1);
  }

  // https://stackoverflow.com/a/13711301
  // https://stackoverflow.com/q/25449199
  /// <summary>
  /// <para>Converts from snake-cased strings to PascalCased strings.</para>
  /// Examples:
  ///   - <c>"EXAMPLE_PASCAL_CASE".SnakeToPascalCase() == "ExamplePascalCase"</c>
  ///   - <c>"CERTIFICATION_632_ID".SnakeToPascalCase() == "Certification632Id"</c>
  ///   - <c>"POWER_FREQUENCY".SnakeToPascalCase() == "PowerFrequency"</c>
  /// </summary>
  /// <param name="str">The string to convert.</param>
  /// <returns>The PascalCased string</returns>
  public static string SnakeToPascalCase(this string str)
  {
    if (string.IsNullOrWhiteSpace(str)) return str;
    // Each segment is lowercased before capitalizing, so "POWER_FREQUENCY" gives "PowerFrequency";
    // empty segments from doubled underscores vanish.
    return string.Concat(str.Split('_').Select(x => x.ToLowerInvariant().Capitalize()));
  }

  // https://stackoverflow.com/a/13711301
  // https://stackoverflow.com/q/25449199
  /// <summary>
  /// <para>Converts from snake-cased strings to camelCased strings.</para>
  /// Examples:
  ///   - <c>"TEST_EXAMPLE_STRING".SnakeToCamelCase() == "testExampleString"</c>
  ///   - <c>"CERTIFICATION_632_ID".SnakeToCamelCase() == "certification632Id"</c>
  ///   - <c>"POWER_FREQUENCY".SnakeToCamelCase() == "powerFrequency"</c>
  /// </summary>
  /// <param name="str">The string to convert.</param>
  /// <returns>The camelCased string</returns>
  public static string SnakeToCamelCase(this string str)
  {
    if (string.IsNullOrWhiteSpace(str)) return str;
    var splitted = str.Split('_');
    // The first segment stays lowercase and only later segments are capitalized, so "A_B" gives
    // "aB".
    return string.Concat(splitted.First().ToLowerInvariant(), string.Concat(splitted.Skip(1).Select(x => x.ToLowerInvariant().Capitalize())));
  }
}
