/*
 * Wraps one controller command as a device request whose retry count and disconnect policy follow
 * its command code; raw-byte requests get zeros and no policy. SetCommandResponse stores the reply
 * and signals completion, MarkFinished signals without one, and the stored reply decides whether
 * the result is a timeout, an error described by its code, or Ok.
 */
using Galvotra;
using Galvotra.Vk;
using System;
using System.Text;
using System.Threading;

namespace Galvotra.Vk;

internal class VkRequest : DeviceRequest
{
    /// <summary>
    /// Signal, Spectrum, ConfigRead and ConfigChange get 2 retries, Mode 1, and Rms, Disconnect and
    /// ReadAnalog 0.
    /// </summary>
    private static int GetRetryCountFor( CommandRequest commandRequest )
    {
        switch ( commandRequest.CommandCode )
        {
            case CommandCode.Signal:
            case CommandCode.Spectrum:
            case CommandCode.ConfigRead:
            case CommandCode.ConfigChange:
                return 2;
            case CommandCode.Mode:
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Rms, ConfigRead and ConfigChange get Breaking; Disconnect, ReadAnalog and Mode get None.
    /// </summary>
    private static DeviceRequestDisconnectPolicy GetDisconnectPolicyFor( CommandRequest commandRequest )
    {
        switch ( commandRequest.CommandCode )
        {
            case CommandCode.Signal:
            case CommandCode.Spectrum:
                return DeviceRequestDisconnectPolicy.Before;
            case CommandCode.Rms:
            case CommandCode.ConfigRead:
            case CommandCode.ConfigChange:
                return DeviceRequestDisconnectPolicy.Breaking;
            default:
                return DeviceRequestDisconnectPolicy.None;
        }
    }

    #region Public members

    public VkRequest( CommandRequest commandRequest, TimeSpan timeout )
        : base( timeout, GetRetryCountFor( commandRequest ), GetDisconnectPolicyFor( commandRequest ) )
    {
        // Checked after the base constructor has already received the timeout; zero or negative
        // throws.
        if ( timeout.Ticks <= 0 )
            throw new ArgumentOutOfRangeException( nameof(timeout) );

        cancelTimeoutSource = new CancellationTokenSource();
        bytes = commandRequest.GetBytes();
    }

    public VkRequest( byte[] bytes, TimeSpan timeout )
        : base( timeout, 0, 0, DeviceRequestDisconnectPolicy.None )
    {
        if ( timeout.Ticks <= 0 )
            throw new ArgumentOutOfRangeException( nameof( timeout ) );

        cancelTimeoutSource = new CancellationTokenSource();
        this.bytes = bytes;
    }

    public override byte[] Bytes => bytes;

    #endregion

    #region Public members

    internal CommandResponse CommandResponse
    {
        get;
        private set;
    }

    /// <summary>
    /// The response is stored before the event is set, so a waiter woken by FinishEvent reads it,
    /// not null.
    /// </summary>
    public void SetCommandResponse( CommandResponse response )
    {
        CommandResponse = response;
        cancelTimeoutSource.Cancel();
        FinishEvent.Set();
    }

    #endregion

    #region Protected Members

    private DeviceResponse CreateDeviceResponse()
    {
        // No stored response means nothing arrived before finishing, reported as a timeout.
        if ( CommandResponse == null )
            return DeviceResponse.TimedOut;

        if ( CommandResponse.IsError )
            return new DeviceResponse( [CommandResponse.CommandErrorCode.GetDescription()] );

        return DeviceResponse.Ok;
    }

    internal void MarkFinished()
    {
        if ( cancelTimeoutSource != null )
            cancelTimeoutSource.Cancel();
        FinishEvent.Set();
    }

    #endregion

    #region Private members

    private byte[] bytes;
    private CancellationTokenSource cancelTimeoutSource = new CancellationTokenSource();
    /// <summary>
    /// Manual reset: once set it stays set, so later waits return at once.
    /// </summary>
    private readonly ManualResetEventSlim FinishEvent = new ManualResetEventSlim();

	#endregion
};
