/*
 * Reads fixed-size integers out of a byte span at a byte offset by reinterpreting the bytes in the
 * machine's own byte order, with no swapping. Callers such as TCPHeader convert the result from
 * network order themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace NetworkTrafficAnalyzer
{
    public static class SpanReaderUtils
    {
        /// <summary>
        /// Slice throws when the index plus the type's size runs past the span's end. Example:
        /// bytes 0x12 0x34 at index 0 give 0x3412 on a little-endian machine.
        /// </summary>
        public static Int16 NonPortableCastAsInt16(this ReadOnlySpan<byte> span, int index) => MemoryMarshal.Cast<byte, Int16>(span.Slice(index, sizeof(Int16)))[0];
        public static UInt16 NonPortableCastAsUInt16(this ReadOnlySpan<byte> span, int index) => MemoryMarshal.Cast<byte, UInt16>(span.Slice(index, sizeof(UInt16)))[0];

        public static Int32 NonPortableCastAsInt32(this ReadOnlySpan<byte> span, int index) => MemoryMarshal.Cast<byte, Int32>(span.Slice(index, sizeof(Int32)))[0];
        public static UInt32 NonPortableCastAsUInt32(this ReadOnlySpan<byte> span, int index) => MemoryMarshal.Cast<byte, UInt32>(span.Slice(index, sizeof(UInt32)))[0];

        public static Int64 NonPortableCastAsInt64(this ReadOnlySpan<byte> span, int index) => MemoryMarshal.Cast<byte, Int64>(span.Slice(index, sizeof(Int64)))[0];
        public static UInt64 NonPortableCastAsUInt64(this ReadOnlySpan<byte> span, int index) => MemoryMarshal.Cast<byte, UInt64>(span.Slice(index, sizeof(UInt64)))[0];
    }
}
