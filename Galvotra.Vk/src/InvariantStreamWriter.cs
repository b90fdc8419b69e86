using System.Globalization;
using System.Text;

namespace Galvotra.Vk;

/// <summary>StreamWriter that formats numbers with the invariant culture.</summary>
public class InvariantStreamWriter(Stream stream, Encoding encoding, int bufferSize, bool leaveOpen)
    : StreamWriter(stream, encoding, bufferSize, leaveOpen)
{
    public override IFormatProvider FormatProvider => CultureInfo.InvariantCulture;
}
