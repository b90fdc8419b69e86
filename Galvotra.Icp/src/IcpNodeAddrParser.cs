/*
 * Parses ICP node identifiers, semicolon-separated key=value pairs, into an IcpNodeAddr made of
 * device number, point kind and point address. TryParse reports failure with false, and Parse
 * throws FormatException.
 */
using System.Globalization;

namespace Galvotra.Icp;

/// <summary>Parses <c>adrdev=N;ai|ao|di|do=M</c> node identifiers.</summary>
public static class IcpNodeAddrParser
{
  /// <summary>
  /// Keys ignore case, unknown keys and pairs without '=' are skipped, and a later repeat
  /// overwrites an earlier one. For example, "adrdev=3; AI=7" gives device 3, Ai and 7, while
  /// "ai=7" alone fails.
  /// </summary>
  public static bool TryParse(string nodeId, out IcpNodeAddr addr)
  {
    addr = default;
    if (string.IsNullOrWhiteSpace(nodeId))
      return false;

    int? deviceId = null;
    (IcpPointKind Kind, int Address)? body = null;

    foreach (var raw in nodeId.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      // Splitting at most twice keeps any later '=' in the value, so "adrdev=1=2" fails the
      // integer parse and makes the whole ID invalid.
      var kv = raw.Split('=', 2, StringSplitOptions.TrimEntries);
      if (kv.Length != 2)
        continue;

      var key = kv[0].Trim().ToLowerInvariant();
      var val = kv[1].Trim();

      if (key == "adrdev")
      {
        if (!int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var devId))
          return false;
        deviceId = devId;
        continue;
      }

      if (key is "ai" or "ao" or "di" or "do")
      {
        if (!int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
          return false;
        var kind = key switch
        {
            "ai" => IcpPointKind.Ai,
            "ao" => IcpPointKind.Ao,
            "di" => IcpPointKind.Di,
            "do" => IcpPointKind.Do,
            _ => throw new InvalidOperationException("unreachable")
        };
        body = (kind, index);
        continue;
      }
    }

    if (deviceId is null || body is null)
      return false;

    addr = new IcpNodeAddr(deviceId.Value, body.Value.Kind, body.Value.Address);
    return true;
  }

  public static IcpNodeAddr Parse(string nodeId)
  {
    if (!TryParse(nodeId, out var addr))
      throw new FormatException($"Invalid ICP nodeId '{nodeId}'. Expected 'adrdev=N;ai|ao|di|do=M'.");
    return addr;
  }
}
