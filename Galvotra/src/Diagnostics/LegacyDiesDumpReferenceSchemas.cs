/*
 * Two immutable positional records hold the fields of a parameter row and a state row, with no
 * logic beyond value equality over every field.
 */
namespace Galvotra.Diagnostics
{
    /// <summary>
    /// The script fields are plain strings that nothing here checks or parses.
    /// </summary>
    public sealed record LegacyDiesDumpReferenceParameter(
        int DpId,
        string Name,
        int TargetType,
        int ProcScheme,
        string ProcSchemeName,
        long ProcFlags,
        string HiLimitScript,
        string LoLimitScript,
        string SubScript,
        string MainScript,
        string Algorithm,
        string LeftBoundScript,
        string RightBoundScript,
        string GearMeshFrequencyScript,
        int Model,
        int PolynomialPower);

    /// <summary>
    /// Enabled is a nullable bool, so a state can hold null as well as true or false.
    /// </summary>
    public sealed record LegacyDiesDumpReferenceState(
        int DsId,
        int ScopeId,
        string Name,
        int TargetClassId,
        int TargetIndex,
        bool? Enabled,
        string Jobs,
        string Config);

}
