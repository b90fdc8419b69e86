namespace Galvotra;

/// <summary>Which of the configured servers a connection (and each retry) goes to.</summary>
public enum ServerConnPolicy
{
    AsDefined,
    RandomServerEveryConn,
    RandomServerEveryRetry,
}
