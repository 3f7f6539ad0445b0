/*
 * Gives offset-based access to byte storage. BufferSpan and BufferPosition each pair a buffer with
 * an Int32 offset: a span works over a WritableBuffer and can read and write, while a position
 * works over a ReadableBuffer and can only read. Moving, comparing and indexing never copy bytes;
 * they only derive new offsets into the same buffer. Every single-byte access goes through the
 * buffer's virtual ReadByte or WriteByte at Offset plus an index. ByteArrayBuffer backs this with
 * a little-endian byte array. TextBuffer and EncodedText measure text in bytes, two per char, and
 * EncodedText's static constructor picks code pages from the platform and LANG.
 */
using System;
using System.Text;

namespace Buffers{
  public partial struct BufferSpan {
        /// <summary>
        /// Buffer is a shared reference, so every copy of a span reads and writes the same bytes. A
        /// null Buffer marks the empty span that AreEqual(value, null) tests for.
        /// </summary>
        public WritableBuffer Buffer;
        /// <summary>
        /// Byte offset of the span's start within Buffer; the indexer, Fill and the stream calls
        /// all add it to their own index.
        /// </summary>
        public Int32 Offset;

        /// <summary>
        /// Allocates a fresh zero-filled array of size bytes, so the new span has storage of its
        /// own and starts at offset 0.
        /// </summary>
        public BufferSpan(uint size){
            Buffer = new ByteArrayBuffer(new byte[size]);
            Offset = 0;
        }

        public BufferSpan(ref UInt32Cursor cursor){
          this.Buffer = cursor.Memory;
          this.Offset = cursor.Offset;
        }

        public BufferSpan(WritableBuffer buffer, int offset){
            this.Buffer = buffer;
            this.Offset = offset;
        }

        /// <summary>
        /// Storage is converted with as, so if the storage is not a WritableBuffer the span gets a
        /// null Buffer instead of throwing.
        /// </summary>
        public static BufferSpan FromPosition(ref BufferPosition position){
            BufferSpan span = new BufferSpan(position.Storage as WritableBuffer, position.Offset);
            return span;
        }

        /// <summary>
        /// A null value gives the default span, with a null Buffer and offset 0. Any other value
        /// must be a boxed BufferSpan, or the cast throws InvalidCastException.
        /// </summary>
        public static BufferSpan CastFromValue(ValueType value){
            if (value == null) return default(BufferSpan);
            else {
              BufferSpan span = new BufferSpan(((BufferSpan)value).Buffer, ((BufferSpan)value).Offset);
              return span;
            }
        }

        /// <summary>
        /// Comparing with null asks whether the other side's Buffer is null, so default(BufferSpan)
        /// equals null. Otherwise two spans are equal only when they hold the same buffer reference
        /// at the same offset.
        /// </summary>
        public static bool AreEqual(ValueType left, ValueType right){
          if (left == null && right == null) return true;
          else if (right == null) return (((BufferSpan)left).Buffer == null);
          else if (left == null) return (((BufferSpan)right).Buffer == null);
          else return ((((BufferSpan)left).Buffer == ((BufferSpan)right).Buffer) && (((BufferSpan)left).Offset == ((BufferSpan)right).Offset));
        }

        /// <summary>
        /// Needs no null case because both sides are real structs; buffers are matched by
        /// reference, not by byte content.
        /// </summary>
        public static bool AreEqual(ref BufferSpan left, ref BufferSpan right){
            return ((left.Buffer == right.Buffer) && (left.Offset == right.Offset));
        }

        public static bool AreNotEqual(ValueType left, ValueType right){
            return !BufferSpan.AreEqual(left, right);
        }

        public static bool AreNotEqual(ref BufferSpan left, ref BufferSpan right){
            return !BufferSpan.AreEqual(ref left, ref right);
        }

        /// <summary>
        /// Only offsets are compared and the buffers are ignored. Both arguments must be non-null,
        /// because unboxing null to a struct throws NullReferenceException.
        /// </summary>
        public static bool IsBefore(ValueType left, ValueType right){
            return (((BufferSpan)left).Offset < ((BufferSpan)right).Offset);
        }

        /// <summary>
        /// Reads or writes the byte at Offset + index; for example, Offset 4 and index 2 touch byte
        /// 6. Any index is passed on and bounds are left to the buffer. The setter changes the
        /// shared buffer, so it also works through a copied span.
        /// </summary>
        public byte this[Int32 index]
        {
      get
      {
            byte value = this.Buffer.ReadByte(this.Offset + index);
            return value;
      }

      set
      {
                this.Buffer.WriteByte(this.Offset + index, value);
      }
    }

        /// <summary>
        /// Returns a new span over the same buffer. The ref argument is only read, so the caller's
        /// span keeps its offset.
        /// </summary>
        public static BufferSpan Advance(ref BufferSpan span, Int32 count){
            BufferSpan moved = new BufferSpan(span.Buffer, span.Offset + count);
            return moved;
        }

        /// <summary>
        /// The result is left minus right in bytes: offsets 10 and 4 give 6. It is negative when
        /// left comes first, and nothing checks that both spans use the same buffer.
        /// </summary>
        public static Int32 Distance(ref BufferSpan left, ref BufferSpan right){
            Int32 distance = left.Offset - right.Offset;
            return distance;
        }

        /// <summary>
        /// Mirror of Advance that subtracts count, so offset 10 retreated by 3 gives 7. Nothing
        /// checks the new offset until a byte is accessed through it.
        /// </summary>
        public static BufferSpan Retreat(ref BufferSpan span, Int32 count){
            BufferSpan moved = new BufferSpan(span.Buffer, span.Offset - count);
            return moved;
        }

        /// <summary>
        /// The span is taken by value, so only the returned copy has its offset raised by one;
        /// callers must use the result.
        /// </summary>
        public static BufferSpan Increment(BufferSpan span)
    {
            span.Offset = span.Offset + 1;
            BufferSpan result = span;
            return result;
    }

        /// <summary>
        /// The cursor captures the buffer and offset at this moment, so later moves of the span do
        /// not move the cursor.
        /// </summary>
        public static BufferSpan.ByteCursor ToCursor(ref BufferSpan span)
    {
      BufferSpan.ByteCursor cursor = new BufferSpan.ByteCursor(span.Buffer, span.Offset);
      return cursor;
    }

        /// <summary>
        /// The position shares the same buffer object, giving read-only access to the bytes this
        /// span can write.
        /// </summary>
        public static BufferPosition ToPosition(ref BufferSpan span)
        {
            BufferPosition position = new BufferPosition(span.Buffer, span.Offset);
            return position;
        }

    /// <summary>
    /// Writes value count times, starting at span.Offset; a count of zero or less writes nothing.
    /// </summary>
    public static void Fill(BufferSpan span, byte value, int count)
    {
      Int32 index = 0;
      while (index < count)
      {
        span.Buffer.WriteByte(span.Offset + index, value);
        index++;
      }
    }

    /// <summary>
    /// Copies count bytes from source to target; overlapping ranges in one buffer are copied safely.
    /// </summary>
    public static void Copy(ref BufferPosition source, ref BufferSpan target, int count)
    {
      // The destination buffer decides how to copy: ByteArrayBuffer can take its array path, while
      // other buffers use WritableBuffer.CopyBytes.
      target.Buffer.CopyBytes(target.Offset, source.Storage, source.Offset, count);
    }

    public void WriteTo(System.IO.Stream stream, int count)
    {
      // Writes count bytes starting at this span's offset; ByteArrayBuffer hands its array slice
      // straight to Stream.Write.
      this.Buffer.WriteToStream(stream, this.Offset, count);
    }

    public int ReadFrom(System.IO.Stream stream, int count)
    {
      // Returns how many bytes were actually stored, which can be fewer than count when the stream
      // supplies less.
      int read = this.Buffer.ReadFromStream(stream, this.Offset, count);
      return read;
    }

        /// <summary>
        /// Fixed-position handle on one byte. It never moves, so each ReadByte and WriteByte hits
        /// the same offset in the shared buffer.
        /// </summary>
        public class ByteCursor{
            private WritableBuffer buffer;
            private Int32 offset;

            public ByteCursor(WritableBuffer buffer, Int32 offset){
                this.buffer = buffer;
                this.offset = offset;
            }
            
            public byte ReadByte(){
                byte value = this.buffer.ReadByte(this.offset);
                return value;
            }

            public void WriteByte(byte value){
                this.buffer.WriteByte(this.offset, value);
            }
        }
  }

    /// <summary>
    /// Array-backed storage. Multi-byte values are little-endian, with the least significant byte
    /// at the lower index.
    /// </summary>
    public class ByteArrayBuffer : WritableBuffer, IArrayProvider {
        /// <summary>
        /// This array is public and AsArray returns it as is, so outside writes to it change the
        /// buffer's contents directly.
        /// </summary>
        public byte[] bytes;

        public ByteArrayBuffer(byte[] data){
            bytes = data;
        }

        public override byte ReadByte(int index){
            return bytes[index];
        }

        public override void WriteByte(int index, byte value){
            bytes[index] = value;
        }

        /// <summary>
        /// Bytes {0x34, 0x12} at index read as 0x1234; index + 1 must be within the array.
        /// </summary>
        public override ushort ReadUInt16(int index){
            return (ushort)(bytes[index] + ((uint)bytes[index + 1] << 8));
        }

        /// <summary>
        /// Stores the low byte first, so 0x1234 becomes 0x34 followed by 0x12, which matches
        /// ReadUInt16.
        /// </summary>
        public override void WriteUInt16(int index, ushort value){
            bytes[index] = (byte)(value & 255u);
            bytes[index + 1] = (byte)(value >> 8 & 255);
        }

        /// <summary>
        /// The shifted bytes never overlap, so adding them gives the same result as OR-ing them:
        /// {1, 0, 0, 0} reads as 1 and {0, 0, 0, 1} as 16777216.
        /// </summary>
        public override uint ReadUInt32(int index){
            return bytes[index] + ((uint)bytes[index + 1] << 8) + ((uint)bytes[index + 2] << 16) + ((uint)bytes[index + 3] << 24);
        }

        public override void WriteUInt32(int index, uint value){
            bytes[index] = (byte)(value & 255u);
            bytes[index + 1] = (byte)(value >> 8 & 255u);
            bytes[index + 2] = (byte)(value >> 16 & 255u);
            bytes[index + 3] = (byte)(value >> 24 & 255u);
        }

        /// <summary>
        /// Each byte is widened to ulong before shifting. On a uint, C# reduces shift counts modulo
        /// 32, so shifts of 32 and more would lose the high bytes.
        /// </summary>
        public override ulong ReadUInt64(int index){
            return (ulong)bytes[index] + ((ulong)bytes[index + 1] << 8) + ((ulong)bytes[index + 2] << 16) + ((ulong)bytes[index + 3] << 24)
                + ((ulong)bytes[index + 4] << 32) + ((ulong)bytes[index + 5] << 40) + ((ulong)bytes[index + 6] << 48) + ((ulong)bytes[index + 7] << 56);
        }

        /// <summary>
        /// shift counts bytes, so byte index + shift gets bits shift*8 to shift*8+7; for example,
        /// 0x0102 writes 0x02, 0x01 and then six zeros.
        /// </summary>
        public override void WriteUInt64(int index, ulong value){
            for (int shift = 0; shift < 8; shift++)
            {
                bytes[index + shift] = (byte)(value >> (shift * 8) & 255ul);
            }
        }

        public override void CopyBytes(int destinationIndex, ReadableBuffer source, int sourceIndex, int count){
            // A source that exposes an array is copied in one Buffer.BlockCopy call. Any other
            // source goes byte by byte through the base method.
            IArrayProvider provider = source as IArrayProvider;
            if (provider == null)
            {
                base.CopyBytes(destinationIndex, source, sourceIndex, count);
            }
            else
            {
                // BlockCopy takes its offsets in bytes, and for a byte array these equal element
                // indexes.
                System.Buffer.BlockCopy(provider.AsArray(), sourceIndex, bytes, destinationIndex, count);
            }
        }

        public override void WriteToStream(System.IO.Stream stream, int offset, int count){
            stream.Write(bytes, offset, count);
        }

        public override int ReadFromStream(System.IO.Stream stream, int offset, int count){
            // A single Stream.Read may return fewer bytes than count, and 0 at end of stream.
            // Unlike the base loop, this does not keep reading to fill count.
            return stream.Read(bytes, offset, count);
        }

        public virtual System.Array AsArray(){
            return bytes;
        }
    }

    /// <summary>
    /// Extends ReadableBuffer with writes. Subclasses supply the byte and word writers, while the
    /// copy and stream-read defaults are built on WriteByte alone.
    /// </summary>
    public abstract class WritableBuffer : ReadableBuffer {
        public abstract void WriteByte(int index, byte value);
        public abstract void WriteUInt16(int index, ushort value);
        public abstract void WriteUInt32(int index, uint value);
        public abstract void WriteUInt64(int index, ulong value);

        public virtual void CopyBytes(int destinationIndex, ReadableBuffer source, int sourceIndex, int count){
            // The copy direction keeps overlapping copies within one buffer correct. With
            // destination 2, source 0 and count 3, the backward loop runs n = 2, 1, 0, so byte 2
            // is read before the last step overwrites it. A forward pass would overwrite byte 2
            // before reading it.
            if (destinationIndex < sourceIndex)
            {
                for (int n = 0; n < count; n++)
                {
                    WriteByte(destinationIndex + n, source.ReadByte(sourceIndex + n));
                }
            }
            else
            {
                for (int n = count - 1; n >= 0; n--)
                {
                    WriteByte(destinationIndex + n, source.ReadByte(sourceIndex + n));
                }
            }
        }

        /// <summary>
        /// Reads one byte per Stream.ReadByte call and stops at end of stream, returning how many
        /// bytes were stored. A stream with 3 bytes left and a count of 5 fills offset to offset+2
        /// and returns 3.
        /// </summary>
        public virtual int ReadFromStream(System.IO.Stream stream, int offset, int count){
            for (int n = 0; n < count; n++)
            {
                int value = stream.ReadByte();
                if (value == -1)
                {
                    return n;
                }
                WriteByte(offset + n, (byte)value);
            }
            return count;
        }
    }

    /// <summary>
    /// Read-only counterpart of BufferSpan, with the same offset arithmetic and equality rules. Its
    /// Storage is only a ReadableBuffer, so the indexer has no setter.
    /// </summary>
    public struct BufferPosition{
        public ReadableBuffer Storage;
        public Int32 Offset;

        /// <summary>
        /// Reading EncodedText.DefaultCodePage runs EncodedText's static constructor first, so the
        /// platform-based code page is already chosen here.
        /// </summary>
        public BufferPosition(String text){
            EncodedText encoded = new EncodedText(text, EncodedText.DefaultCodePage);
            this.Storage = encoded.Data.Storage;
            this.Offset = encoded.Data.Offset;
        }

        public BufferPosition(ref UInt32Cursor cursor){
            this.Storage = cursor.Memory;
            this.Offset = cursor.Offset;
        }

        public BufferPosition(ref RawUInt32Cursor cursor){
            this.Storage = cursor.Memory;
            this.Offset = cursor.Offset;
        }

        public BufferPosition(ref BufferSpan span){
            this.Storage = span.Buffer;
            this.Offset = span.Offset;
        }

        public BufferPosition(ReadableBuffer storage, Int32 offset){
            this.Storage = storage;
            this.Offset = offset;
        }

        public static BufferPosition FromText(String text){
            BufferPosition position = new BufferPosition(text);
            return position;
        }

        /// <summary>
        /// Null gives default(BufferPosition), with null Storage and offset 0; EncodedText relies
        /// on this for a null string.
        /// </summary>
        public static BufferPosition CastFromValue(ValueType value){
            if (value == null) return default(BufferPosition);
            else return new BufferPosition(((BufferPosition)value).Storage, ((BufferPosition)value).Offset);
        }
        /// <summary>
        /// Same rules as BufferSpan.AreEqual: null matches a position whose Storage is null;
        /// otherwise both the storage reference and the offset must match.
        /// </summary>
        public static bool AreEqual(ValueType left, ValueType right){
            if (left == null && right == null) return true;
            else if (right == null) return (((BufferPosition)left).Storage == null);
            else if (left == null) return (((BufferPosition)right).Storage == null);
            else return ((((BufferPosition)left).Storage == ((BufferPosition)right).Storage) && (((BufferPosition)left).Offset == ((BufferPosition)right).Offset));
        }

        public static bool AreEqual(ref BufferPosition left, ref BufferPosition right){
            return ((left.Storage == right.Storage) && (left.Offset == right.Offset));
        }

        public static bool AreNotEqual(ValueType left, ValueType right){
            return !BufferPosition.AreEqual(left, right);
        }

        public static bool AreNotEqual(ref BufferPosition left, ref BufferPosition right){
            return !BufferPosition.AreEqual(ref left, ref right);
        }

        /// <summary>
        /// Compares offsets only and ignores storage; a null argument throws when it is unboxed.
        /// </summary>
        public static bool IsBefore(ValueType left, ValueType right){
            return (((BufferPosition)left).Offset < ((BufferPosition)right).Offset);
        }

        public byte this[Int32 index]
        {
      get
      {
            byte value = this.Storage.ReadByte(this.Offset + index);
            return value;
      }
    }

        public static BufferPosition Advance(ref BufferPosition position, Int32 count){
            BufferPosition moved = new BufferPosition(position.Storage, position.Offset + count);
            return moved;
        }

        public static Int32 Distance(ref BufferPosition left, ref BufferPosition right){
            Int32 distance = left.Offset - right.Offset;
            return distance;
        }

        public static BufferPosition Retreat(ref BufferPosition position, Int32 count){
            BufferPosition moved = new BufferPosition(position.Storage, position.Offset - count);
            return moved;
        }

        /// <summary>
        /// The position is taken by value, so the caller's copy is unchanged and only the returned
        /// copy is one byte further on.
        /// </summary>
        public static BufferPosition Increment(BufferPosition position)
    {
            position.Offset = position.Offset + 1;
            BufferPosition result = position;
            return result;
    }

        public static BufferPosition.PositionHandle ToHandle(ref BufferPosition position)
    {
      BufferPosition.PositionHandle handle = new BufferPosition.PositionHandle(position.Storage, position.Offset);
      return handle;
    }

        /// <summary>
        /// Compares count bytes from each position and stops at the first difference: {1, 5}
        /// against {1, 7} returns -1, and a count of 0 returns 0.
        /// </summary>
        public static Int32 Compare(ref BufferPosition left, ref BufferPosition right, Int32 count){
            Int32 result = left.Storage.CompareBytes(left.Offset, right.Storage, right.Offset, count);
            return result;
        }

        public void WriteTo(System.IO.Stream stream, Int32 count)
    {
      this.Storage.WriteToStream(stream, this.Offset, count);
    }

        /// <summary>
        /// Fixed-position, read-only handle on one byte of the storage.
        /// </summary>
        public class PositionHandle{
            private ReadableBuffer storage;
            private Int32 offset;

            public PositionHandle(ReadableBuffer storage, Int32 offset){
                this.storage = storage;
                this.offset = offset;
            }

            public byte ReadByte(){
                byte value = this.storage.ReadByte(this.offset);
                return value;
            }
        }
    }

    public abstract class ReadableBuffer {
        public abstract byte ReadByte(int index);
        public abstract ushort ReadUInt16(int index);
        public abstract uint ReadUInt32(int index);
        public abstract ulong ReadUInt64(int index);

        /// <summary>
        /// Bytes compare as unsigned values, so 0x80 is larger than 0x7F. The result is -1, 0 or 1,
        /// never the difference between the bytes.
        /// </summary>
        public virtual int CompareBytes(int index, ReadableBuffer other, int otherIndex, int count){
            for (int n = 0; n < count; n++)
            {
                byte left = ReadByte(index + n);
                byte right = other.ReadByte(otherIndex + n);
                if (left < right)
                {
                    return -1;
                }
                if (left > right)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The default path writes one byte per Stream.WriteByte call, covering indexes offset to
        /// offset + count - 1.
        /// </summary>
        public virtual void WriteToStream(System.IO.Stream stream, int offset, int count){
            for (int n = offset; n < offset + count; n++)
            {
                stream.WriteByte(ReadByte(n));
            }
        }
    }

    /// <summary>
    /// Byte storage for text. Capacity is the allocated byte count and ValidLength is the number of
    /// bytes currently holding text, read as two bytes per char.
    /// </summary>
    public struct TextBuffer{
        public BufferSpan Storage;
        public uint ValidLength;
        public uint Capacity;

        public TextBuffer(System.Text.StringBuilder builder){
            BufferSpan span = new BufferSpan(new StringBuilderMemory(builder), 0);
            this.Storage = span;
            this.ValidLength = 0;
            // Capacity is counted in bytes at two per char, so a builder of length 5 gives 10.
            // ValidLength starts at 0 whatever the builder contains.
            this.Capacity = (uint)(builder.Length * 2);
        }

        public TextBuffer(uint capacity){
            BufferSpan span = new BufferSpan(new ByteArrayBuffer(new byte[(Int32)capacity]), 0);
            this.Storage = span;
            this.ValidLength = 0;
            this.Capacity = capacity;
        }

    /// <summary>
    /// Always replaces Storage with a new byte array of newLength bytes and keeps the old prefix
    /// that fits. With Capacity 8 and ValidLength 6, Resize(4) copies 4 bytes and cuts ValidLength
    /// to 4, while Resize(16) copies all 8 and leaves ValidLength at 6.
    /// </summary>
    public void Resize(uint newLength)
    {
            BufferSpan span = new BufferSpan(new ByteArrayBuffer(new byte[(Int32)newLength]), 0);
      // Comparing the boxed Storage with null asks whether its Buffer is null. A default
      // TextBuffer therefore skips the copy and restarts with ValidLength 0.
      if (BufferSpan.AreNotEqual(this.Storage, null))
      {
        // Growing copies only the old Capacity bytes, since the old storage holds no more; the
        // rest of the new array stays zero.
        if (newLength > this.Capacity)
        {
          BufferPosition source = BufferSpan.ToPosition(ref this.Storage);
          BufferSpan.Copy(ref source, ref span, (Int32)this.Capacity);
        }
        else
        {
                    BufferPosition position;
                    position = BufferSpan.ToPosition(ref this.Storage);
          BufferSpan.Copy(ref position, ref span, (Int32)newLength);
          // Shrinking below the text length drops the tail, so ValidLength is capped at the new
          // size.
          if (this.ValidLength > newLength)
          {
            this.ValidLength = newLength;
          }
        }
      }
      else
      {
        this.ValidLength = 0;
      }
      this.Storage = span;
      this.Capacity = newLength;
    }

        /// <summary>
        /// ValidLength is halved to get a char count, so 10 bytes yield 5 chars; an odd trailing
        /// byte is dropped by the integer division.
        /// </summary>
        public override string ToString(){
            uint index;
            char[] chars;
            uint length;
            string text;
            RawUInt16Cursor cursor;
            BufferPosition position = BufferSpan.ToPosition(ref this.Storage);
            cursor = RawUInt16Cursor.FromLocation(ref position);
            length = this.ValidLength / 2;
            chars = new char[(Int32)length];
            index = 0;
            while (index < length)
            {
                chars[(Int32)index] = (Char)cursor[(Int32)index];
                index++;
            }
            text = new string(chars);
            return text;
        }

        public String ReadString(uint codePage){
            EncodedText encoded = default(EncodedText);
            Native.FileNative.GetWrittenText(ref this, ref encoded);
            return Native.FileNative.DecodeString(ref encoded, codePage);
        }
    }

    public partial struct EncodedText{
        /// <summary>
        /// Start of the encoded bytes; ByteLength says how many follow.
        /// </summary>
        public BufferPosition Data;
        public uint ByteLength;
    
    /// <summary>
    /// DefaultCodePage, FallbackCodePage and PlatformCode are set by the static constructor below,
    /// from the OS platform and the LANG variable.
    /// </summary>
    public static uint DefaultCodePage;
    public static uint FallbackCodePage;
    public static uint PlatformCode;

        /// <summary>
        /// A null string gives null storage and ByteLength 0. Otherwise the length is two bytes per
        /// char, so "abc" gives 6.
        /// </summary>
        public EncodedText(String text){
            if (text == null){
                this.Data = BufferPosition.CastFromValue(null);
                this.ByteLength = 0;
            }
            else {
                this.Data = new BufferPosition(new StringMemory(text), 0);
                this.ByteLength = (uint)(text.Length * 2);
            }
        }

        /// <summary>
        /// Same char-by-char conversion as TextBuffer.ToString, but bounded by ByteLength; a
        /// ByteLength of 7 yields 3 chars.
        /// </summary>
        public override string ToString(){
            uint index;
            char[] chars;
            uint length;
            string text;
            RawUInt16Cursor cursor = RawUInt16Cursor.FromLocation(ref this.Data);
            length = this.ByteLength / 2;
            chars = new char[(Int32)length];
            index = 0;
            while (index < length)
            {
                chars[(Int32)index] = (Char)cursor[(Int32)index];
                index++;
            }
            text = new string(chars);
            return text;
        }

    public String ReadText(uint codePage)
    {
            String text = Native.FileNative.DecodeString(ref this, codePage);
      return text;
    }

    /// <summary>
    /// Uses DefaultCodePage, which the static constructor derives from the platform and LANG.
    /// </summary>
    public String ReadText()
    {
            String text = Native.FileNative.DecodeString(ref this, EncodedText.DefaultCodePage);
      return text;
    }

        /// <summary>
        /// Builds a new array on every call, copying byte by byte through Data's indexer. A
        /// ByteLength of 0 returns an empty array without reading Data, so text built from null
        /// never touches its null storage.
        /// </summary>
        public byte[] ToByteArray(){
            uint index;
            byte[] bytes = new byte[this.ByteLength];
            index = 0;
            while (index < this.ByteLength)
            {
                bytes[(Int32)index] = this.Data[(Int32)index];
                index++;
            }
            byte[] result = bytes;
            return result;
        }
        //オペレーティングシステムの種類に応じた変数を初期化する
    static EncodedText()
    {
      // Every Windows platform ID gives PlatformCode 0; Unix and all other IDs give 1.
      OperatingSystem os = Environment.OSVersion;
      // OSの種類を取得する
      switch (os.Platform)
      {
      case PlatformID.Win32NT:
        EncodedText.PlatformCode = 0;
        break;
      case PlatformID.Win32S:
        EncodedText.PlatformCode = 0;
        break;
      case PlatformID.Win32Windows:
        EncodedText.PlatformCode = 0;
        break;
      case PlatformID.WinCE:
        EncodedText.PlatformCode = 0;
        break;
      case PlatformID.Unix:
        EncodedText.PlatformCode = 1;
        break;
      default:
        EncodedText.PlatformCode = 1;
        break;
      }

      // On Windows the two values differ: default 0 and fallback 3. Elsewhere, the fallback copies
      // whichever default LANG produced.
      if (EncodedText.PlatformCode == 0)
      {
        EncodedText.DefaultCodePage = 0;
        EncodedText.FallbackCodePage = 3;
      }
      else
      {
      //環境変数LANGに値が設定されているか
      //RedHat系の場合、日本語のときはja_JP.eucJP
      string _LANG = Environment.GetEnvironmentVariable("LANG");
      // Without LANG the default is 2, the same value an unrecognised LANG gets.
      if (_LANG == null)
      {
        EncodedText.DefaultCodePage = 2; //環境変数が設定されていない場合は便宜上、文字コードは無しとする
      }
      else
      {
      // IndexOf here is case-sensitive and SJIS is tested before EUC. So ja_JP.SJIS gives 0, a
      // value containing both gives 0, EUC in capitals gives 1, and anything else gives 2.
      if (_LANG.IndexOf("SJIS") != -1)
      {
        EncodedText.DefaultCodePage = 0;
      }
      else if (_LANG.IndexOf("EUC") != -1)
      {
        EncodedText.DefaultCodePage = 1;
      }
      else
      {
        EncodedText.DefaultCodePage = 2;
      }
        }
        EncodedText.FallbackCodePage = EncodedText.DefaultCodePage;
      }
    }
  }
}
