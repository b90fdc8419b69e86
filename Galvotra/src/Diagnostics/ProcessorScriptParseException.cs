/*
 * Exception that signals a processor script failure, such as an unknown variable name.
 */
using System;

namespace Galvotra.Diagnostics;

public sealed class ProcessorScriptParseException : Exception
{
	public ProcessorScriptParseException(string message) : base(message)
	{
	}
}
