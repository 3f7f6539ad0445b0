using System;

namespace Buffers
{
    /// <summary>
    /// Disk layout as the geometry probes, the dialog and the device type read and write it.
    /// </summary>
    public struct Geometry
    {
        public uint SectorCount;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
    }

    /// <summary>
    /// One drive or partition found by the disk scan: the combo shows Caption, the label under it
    /// shows Label.
    /// </summary>
    public struct DiskEntry
    {
        public Geometry Geometry;
        public long Offset;
        public string Caption;
        public string DevicePath;
        public string Label;
    }

    public interface ICursor
    {
    }

    public interface IArrayProvider
    {
        System.Array AsArray();
    }

    public class Node { }
    public class Part { }
    public class Token { }
    public class Entry { }
    public class Field { }
    public class CompareArgument { }

    public delegate byte Callback(uint value, object state);
    public delegate byte ProgressCallback(uint done, uint total, object state);
    public delegate byte ReadCallback(ulong first, ulong second, object state);
    public delegate int Target(CompareArgument argument, object value, object state);
    public delegate byte CharValidator(BufferPosition text, uint length, ref uint charLength);
    public delegate uint CharLengthFunction(BufferPosition text);
    public delegate int CharComparer(BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase);
    public delegate byte DigitParser(BufferPosition text, uint length, ref uint value);
    public delegate byte LetterTest(BufferPosition text, uint length);

    /// <summary>
    /// The host's callbacks as ToCallbackSet packs them: Source calls the handler in Payload, Target
    /// calls the method in Meta.
    /// </summary>
    public class Link
    {
        public ReadCallback Source;
        public object Payload;
        public Target Target;
        public object Meta;
        public object Extra;
    }

    public class Handler
    {
        public Delegate Function;
        public object Target;
    }

    public class Context
    {
        public Delegate Function;
        public object Target;
    }

    public struct BlockWalker64
    {
        public uint BlockSize;
        public ulong StartPosition;
        public ulong TotalLength;
        public uint BlockIndex;
        public uint BlockOffset;
        public uint ChunkLength;
        public ulong Remaining;
    }

    public struct BlockWalker32
    {
        public uint BlockSize;
        public uint StartPosition;
        public uint TotalLength;
        public uint BlockIndex;
        public uint BlockOffset;
        public uint ChunkLength;
        public uint Remaining;
    }

    public struct ChunkWalker64
    {
        public uint ChunkIndex;
        public ulong Position;
        public ulong TotalLength;
        public ulong Remaining;
        public uint ChunkSize;
        public uint ChunkLength;
    }

    public struct Cursor
    {
        public uint ChunkIndex;
        public uint Position;
        public uint TotalLength;
        public uint Remaining;
        public uint ChunkSize;
        public uint ChunkLength;
    }

    /// <summary>
    /// A growable list of objects: Slot holds the items, Start counts the live ones and End is the
    /// capacity.
    /// </summary>
    public class Holder
    {
        public ObjectCursor Slot;
        public uint Count;
        public uint Capacity;
    }

    /// <summary>
    /// An object array and a position in it; a cursor with null Items counts as null.
    /// </summary>
    public struct ObjectCursor
    {
        public object[] Items;
        public int Index;

        public ObjectCursor(object[] items, int index)
        {
            Items = items;
            Index = index;
        }

        public static ObjectCursor FromBoxed(ValueType value)
        {
            return object.ReferenceEquals(value, null) ? default(ObjectCursor) : new ObjectCursor(((ObjectCursor)value).Items, ((ObjectCursor)value).Index);
        }

        public static bool SameAs(ObjectCursor left, ValueType right)
        {
            if (object.ReferenceEquals(right, null))
            {
                return object.ReferenceEquals(left.Items, null);
            }
            return object.ReferenceEquals(left.Items, ((ObjectCursor)right).Items) && left.Index == ((ObjectCursor)right).Index;
        }

        public static bool NotSameAs(ObjectCursor left, ValueType right)
        {
            return !SameAs(left, right);
        }
    }

    /// <summary>
    /// Writable cursor over 16-bit values, as UInt32Cursor is over 32-bit ones.
    /// </summary>
    public struct ArrayCursor
    {
        public WritableBuffer Memory;
        public int Offset;

        public ArrayCursor(WritableBuffer memory, int offset)
        {
            Memory = memory;
            Offset = offset;
        }

        public static ArrayCursor FromWordCursor(ref BufferSpan span)
        {
            return new ArrayCursor(span.Buffer, span.Offset);
        }

        public static UInt16Reader ToReader(ref ArrayCursor cursor)
        {
            return new UInt16Reader(cursor.Memory, cursor.Offset);
        }

        public class UInt16Reader
        {
            private WritableBuffer memory;
            private int offset;

            public UInt16Reader(WritableBuffer memory, int offset)
            {
                this.memory = memory;
                this.offset = offset;
            }

            public ushort ReadUInt16()
            {
                return memory.ReadUInt16(offset);
            }

            public void WriteUInt16(ushort value)
            {
                memory.WriteUInt16(offset, value);
            }
        }
    }

    public partial class Envelope
    {
        /// <summary>
        /// DISK_GEOMETRY_EX: a 24-byte Summary, an 8-byte Stamp and a one-byte Data tail, padded to 40.
        /// </summary>
        public static uint Size()
        {
            return 40u;
        }
    }

    public partial struct EntrySegment
    {
        public static bool IsEqual(EntrySegment left, EntrySegment right)
        {
            BufferSpan other = Segment.ToSpan(right.Entries), own = Segment.ToSpan(left.Entries);
            return BufferSpan.AreEqual(ref own, ref other);
        }
    }
}
