namespace Galvotra.Nats;

/// <summary>
/// A request queued for the NATS thread; ReadyEvent is set once Response holds the answer.
/// </summary>
internal class ApiRequest(ApiCommand request)
{
    public ApiCommand Request { get; } = request;
    public ApiResponse? Response { get; set; }
    public ManualResetEventSlim ReadyEvent { get; } = new(false);
}
