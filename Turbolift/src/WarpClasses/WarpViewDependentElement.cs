/*
 * One view-dependent element: its Guid id and its raw data bytes.
 */
using System;
using SydeRa.Interop;
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpViewDependentElement
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public byte[] ElementData { get; set; }
}
