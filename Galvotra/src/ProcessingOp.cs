namespace Galvotra;

/// <summary>What was computed from measured samples (<see cref="ProcessedSamplesRecord"/>); stored as snake_case text.</summary>
public enum ProcessingOp;
