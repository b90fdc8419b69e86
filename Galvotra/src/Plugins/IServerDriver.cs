namespace Galvotra;

/// <summary>Marks a driver that serves hub values to outside clients instead of reading a device.</summary>
public interface IServerDriver;
