/*
 * Groups an AdrDev, an IcpPointKind and a channel into one immutable value.
 */
namespace Galvotra.Icp;

/// <summary>
/// As a record struct, two instances with equal fields are equal and hash alike.
/// </summary>
public readonly record struct IcpNodeAddr(int AdrDev, IcpPointKind Kind, int Channel);
