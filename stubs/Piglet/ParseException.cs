// Stand-in for the Piglet parser package (not served): only its ParseException, which the channel
// expression code throws. The channel grammar itself is the project's own ChannelSourceParser.
namespace Piglet.Parser;

public class ParseException(string message) : Exception(message);
