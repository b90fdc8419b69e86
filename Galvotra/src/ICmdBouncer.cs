namespace Galvotra;

/// <summary>
/// Answers one command request: progress replies, the final reply (progress 100) or an error.
/// </summary>
public interface ICmdBouncer
{
    string RequestDesc { get; }
    void Reply<T>(T replyData, short progress = 100);
    void ReplyError(string message);
}
