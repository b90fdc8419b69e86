using System;

namespace Galvotra.Channels;

/// <summary>
/// Carries one calculation result to event handlers.
/// </summary>
public class ChannelFuncCalcResultEventArgs(ChannelCalcResult result) : EventArgs
{
	public ChannelCalcResult Result { get; } = result;
}
