/*
 * Converts between System.Guid and the interop Uuid, which holds two 64-bit halves. The Guid
 * conversions overlay both types on the same 16 bytes through GuidMap, so converting a Guid to a
 * Uuid and back gives the same value. MapBytesToUuid reads a 16-byte array in the machine's byte
 * order.
 */
using SydeRa.Interop;
using System;
using System.Runtime.InteropServices;

namespace Turbolift.WarpClasses;

public static class UuidConverter
{
    public static Uuid MapGuid(Guid guid)
    {
        var map = new GuidMap { guid = guid };
        return new Uuid
        {
            Low64 = map.Low64,
            High64 = map.High64
        };
    }

    public static Guid MapUuid(Uuid uuid)
    {
        var map = new GuidMap { Low64 = uuid.Low64, High64 = uuid.High64 };
        return map.guid;
    }

    public static Uuid MapBytesToUuid(byte[] bytes)
    {
        if (bytes.Length != 16)
            throw new ArgumentException("Byte array must exactly 16 bytes long.", nameof(bytes));

        return new Uuid
        {
            Low64 = BitConverter.ToUInt64(bytes, 0),
            High64 = BitConverter.ToUInt64(bytes, 8)
        };
    }

    /// <summary>
    /// Explicit layout makes Low64 alias the Guid's first eight bytes and High64 its last eight.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct GuidMap
    {
        [FieldOffset(0)] public Guid guid;
        [FieldOffset(0)] public ulong Low64;
        [FieldOffset(8)] public ulong High64;
    }
}
