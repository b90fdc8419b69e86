namespace Galvotra;

public static class TimestampOwnersEx
{
  extension(IHaveDeleteTimestamp deleteTsOwner)
  {
    /// <summary>
    /// Whether the object is considered active or alive. This means the `DeletedAt` timestamp property is unset.
    /// </summary>
    public bool IsActive => deleteTsOwner.DeletedAt is null;
  }
}
