/*
 * Declares the enumerations of point kinds and client operation kinds for Icp clients.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotra.Icp;

public enum IcpPointKind
{
    Ai,
    Ao,
    Di,
    Do
}

public enum IcpClientOpKind
{
    ReadTag,
    WriteTag,
    Subscription,
    Status,
    TagUpdate
}
