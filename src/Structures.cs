/*
 * Defines fixed-layout views over byte buffers: each class keeps a BufferSpan in Storage and maps
 * its properties to fixed byte offsets inside it, computing the offset with BufferSpan.Advance and
 * reading or writing through a byte, 16-bit, 32-bit or 64-bit cursor on every access. Nested
 * records are reached through paired Get/Set methods. The Get method builds a view of the inner
 * type at the parent's offset. The Set method copies the inner type's Size() bytes into that
 * place. A default constructor allocates a zeroed array of Size() bytes, while the copy
 * constructors reuse another instance's Storage. RecordSet treats a Segment's storage as an array
 * of 256-byte entries, and NameComparer orders DiskEntry values by Caption.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{
	/// <summary>
	/// Comparer for sorting DiskEntry objects by their Caption text; it has no state, so one
	/// instance can be reused for any number of sorts.
	/// </summary>
	class NameComparer : IComparer<DiskEntry> {
		public NameComparer() {
		}
		/// <summary>
		/// Delegates to string.Compare, which is culture-sensitive and places a null Caption before
		/// any non-null one; a null entry itself throws when Caption is read. It is virtual, so a
		/// subclass can change the ordering.
		/// </summary>
		public virtual int Compare(DiskEntry left, DiskEntry right) {
			return string.Compare(left.Caption, right.Caption);
		}
	}
	
	/// <summary>
	/// View over a 33-byte record. Bytes 0..3 hold BufferSize, 4..11 a Flags record, 12 DriveNumber,
	/// and 13 onward the payload.
	/// </summary>
	public class Frame
	{
		/// <summary>
		/// Every property below re-derives its view from this span on each access and caches
		/// nothing, so assigning a different span to Storage retargets all later reads and writes
		/// at once.
		/// </summary>
		public BufferSpan Storage;
		/// <summary>
		/// Occupies bytes 0..3. Advance by 0 yields a view at the start of the frame, and a fresh
		/// UInt32Cursor is built for each get and set.
		/// </summary>
		public uint BufferSize {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Hands back the result through the ref parameter rather than a return value. The new
		/// Flags is built over this frame's own Storage at offset 4 instead of a fresh buffer, so
		/// setting its fields writes into this frame's bytes.
		/// </summary>
		[SpecialName]
		public void GetFlags(ref Flags flags) {
			// The Flags view starts at offset 4 and spans Flags.Size() = 8 bytes, ending at byte
			// 11, just before DriveNumber.
			BufferSpan span = BufferSpan.Advance(ref Storage, 4);
			flags = new Flags(span);
		}

		/// <summary>
		/// Writes Flags.Size() = 8 bytes from the given flags into offsets 4..11 through
		/// Flags.CopyFrom. BufferSize, DriveNumber and the payload are left as they were.
		/// </summary>
		[SpecialName]
		public void SetFlags(Flags flags) {
			Flags target = new Flags(BufferSpan.Advance(ref Storage, 4));
			target.CopyFrom(flags);
		}

		/// <summary>
		/// A single byte at offset 12. It sits between the end of the Flags block at 11 and the
		/// start of the payload at 13.
		/// </summary>
		public byte DriveNumber {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}
		/// <summary>
		/// Starts right after DriveNumber. It overlaps Trailer (16) and Tail (32), so writes here can
		/// change those regions.
		/// </summary>
		public BufferSpan PayloadView {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 13);
				return span;
			}
		}
		/// <summary>
		/// A 32-bit cursor whose view starts at offset 16, which lies inside the PayloadView range.
		/// It is returned rather than read, so the caller decides when to read or write through it.
		/// </summary>
		public UInt32Cursor Trailer {
			get {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 16);
				cursor = UInt32Cursor.FromCursor(ref span);
				return cursor;
			}
		}

		/// <summary>
		/// Starts at offset 32, the last byte of the 33-byte frame, so only one byte of this record
		/// falls inside the view.
		/// </summary>
		public BufferSpan Tail {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 32);
				return span;
			}
		}

		/// <summary>
		/// Takes the other frame's Storage value and allocates nothing. CopyFrom, by contrast,
		/// moves bytes into a buffer this frame already has.
		/// </summary>
		public Frame(Frame other) {
			Storage = other.Storage;
		}

		public Frame(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed array of Size() = 33 bytes and starts the span at position 0, so
		/// every field reads as zero until it is set.
		/// </summary>
		public Frame() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		/// <summary>
		/// Returns the argument unchanged; no new object and no new storage.
		/// </summary>
		[SpecialName]
		public static Frame Wrap(Frame frame) {
			return frame;
		}

		/// <summary>
		/// Converts the frame's Storage to a BufferPosition through BufferSpan.ToPosition; the
		/// frame itself is not changed.
		/// </summary>
		[SpecialName]
		public static BufferPosition ToPosition(Frame frame) {
			BufferPosition result = BufferSpan.ToPosition(ref frame.Storage);
			return result;
		}

		/// <summary>
		/// Returns the Storage span as it stands, so the result starts at offset 0 of this frame.
		/// </summary>
		[SpecialName]
		public static BufferSpan ToSpan(Frame frame) {
			BufferSpan result = frame.Storage;
			return result;
		}

		/// <summary>
		/// Copies exactly Size() = 33 bytes, starting at the source's first byte, into this frame's
		/// Storage, so both spans are expected to cover a whole frame. It returns this, so calls
		/// can be chained.
		/// </summary>
		[SpecialName]
		public Frame CopyFrom(Frame source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Used only by the default constructor and CopyFrom. The field offsets are hard-coded in
		/// the properties, so changing this value alone moves no field.
		/// </summary>
		public static uint Size() {
			return 33u;
		}
	}

	/// <summary>
	/// A 528-byte record: a 17-byte Record at offset 0, followed by a Body that runs from offset 17
	/// to 527, which is 511 bytes.
	/// </summary>
	public class Block
	{
		/// <summary>
		/// All views of Block are computed from this span on each access.
		/// </summary>
		public BufferSpan Storage;
		/// <summary>
		/// Builds a Record over this block's storage at offset 0 and returns it through the ref
		/// parameter; nothing is copied.
		/// </summary>
		[SpecialName]
		public void GetRecord(ref Record record) {
			BufferSpan span = BufferSpan.Advance(ref Storage, 0);
			record = new Record(span);
		}

		/// <summary>
		/// Copies Record.Size() = 17 bytes from the given record into offsets 0..16; the Body is
		/// untouched.
		/// </summary>
		[SpecialName]
		public void SetRecord(Record record) {
			Record target = new Record(BufferSpan.Advance(ref Storage, 0));
			target.CopyFrom(record);
		}

		public BufferSpan Body {
			get {
				// Body starts right after the Record, at offset Record.Size() = 17.
				BufferSpan span = BufferSpan.Advance(ref Storage, (int)Record.Size());
				return span;
			}
		}

		/// <summary>
		/// Reuses the other block's Storage; no bytes are copied.
		/// </summary>
		public Block(Block other) {
			Storage = other.Storage;
		}

		public Block(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 528-byte array at position 0.
		/// </summary>
		public Block() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Block Wrap(Block block) {
			return block;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Block block) {
			BufferPosition result = BufferSpan.ToPosition(ref block.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Block block) {
			BufferSpan result = block.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 528 bytes from the start of the source's storage into this one and
		/// returns this.
		/// </summary>
		[SpecialName]
		public Block CopyFrom(Block source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Total length; Body's extent is this value minus Record.Size(), 528 - 17 = 511 bytes.
		/// </summary>
		public static uint Size() {
			return 528u;
		}
	}

	/// <summary>
	/// A 24-byte record: four single bytes at offsets 0..3, then five 32-bit fields at 4, 8, 12, 16
	/// and 20. The last of these ends exactly at byte 23, so the fields leave no gaps.
	/// </summary>
	public class Header
	{
		public BufferSpan Storage;
		/// <summary>
		/// Byte 0, read and written through a byte cursor built fresh on each access.
		/// </summary>
		public byte Kind {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 1.
		/// </summary>
		public byte Version {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 1);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 1);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 2. This property is a plain byte and is not the Flags view class; inside Header the
		/// name refers to this property.
		/// </summary>
		public byte Flags {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 2);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 2);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 3, the last single-byte field before the 32-bit fields begin.
		/// </summary>
		public byte DeviceMap {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 3);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 3);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Bytes 4..7. It is read and written as an unsigned 32-bit value, with no range check.
		/// </summary>
		public uint Length {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 4);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 4);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 8..11.
		/// </summary>
		public uint Offset {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 8);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 8);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 12..15.
		/// </summary>
		public uint Count {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 16..19. It is stored like any other field; nothing in Header computes or checks it
		/// when other fields change.
		/// </summary>
		public uint Checksum {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 16);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 16);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 20..23, the last field of the 24-byte header.
		/// </summary>
		public uint Extra {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 20);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 20);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Reuses the other header's Storage instead of allocating.
		/// </summary>
		public Header(Header other) {
			Storage = other.Storage;
		}

		public Header(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 24-byte array at position 0.
		/// </summary>
		public Header() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Header Wrap(Header header) {
			return header;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Header header) {
			BufferPosition result = BufferSpan.ToPosition(ref header.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Header header) {
			BufferSpan result = header.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 24 bytes from the source's first byte into this Storage and returns
		/// this.
		/// </summary>
		[SpecialName]
		public Header CopyFrom(Header source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Total length; it matches the end of Extra at offset 20 + 4.
		/// </summary>
		public static uint Size() {
			return 24u;
		}
	}

	/// <summary>
	/// A 17-byte record: a 32-bit Id at 0..3, a DataCursor payload view starting at 4, and a Tail
	/// view starting at 16.
	/// </summary>
	public class Record
	{
		public BufferSpan Storage;
		/// <summary>
		/// Bytes 0..3.
		/// </summary>
		public uint Id {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Builds a DataCursor over this record's storage from offset 4 and returns it through the
		/// ref parameter.
		/// </summary>
		[SpecialName]
		public void GetPayload(ref DataCursor payload) {
			BufferSpan span = BufferSpan.Advance(ref Storage, 4);
			payload = new DataCursor(span);
		}

		/// <summary>
		/// The number of bytes written is set by DataCursor.CopyFrom, not by Record.Size().
		/// </summary>
		[SpecialName]
		public void SetPayload(DataCursor payload) {
			DataCursor target = new DataCursor(BufferSpan.Advance(ref Storage, 4));
			target.CopyFrom(payload);
		}

		/// <summary>
		/// Starts at offset 16, the last byte of the 17-byte record.
		/// </summary>
		public BufferSpan Tail {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 16);
				return span;
			}
		}

		/// <summary>
		/// Reuses the other record's Storage.
		/// </summary>
		public Record(Record other) {
			Storage = other.Storage;
		}

		public Record(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 17-byte array at position 0.
		/// </summary>
		public Record() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Record Wrap(Record record) {
			return record;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Record record) {
			BufferPosition result = BufferSpan.ToPosition(ref record.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Record record) {
			BufferSpan result = record.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 17 bytes from the start of the source into this Storage and returns
		/// this.
		/// </summary>
		[SpecialName]
		public Record CopyFrom(Record source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Total length. Block relies on it to place its Body at offset 17.
		/// </summary>
		public static uint Size() {
			return 17u;
		}
	}

	/// <summary>
	/// Eight one-byte fields at offsets 0..7, the registers of one drive command.
	/// </summary>
	public class Flags
	{
		/// <summary>
		/// Each of the eight fields below reads or writes one byte at a fixed offset from this
		/// span.
		/// </summary>
		public BufferSpan Storage;
		/// <summary>
		/// Byte 0.
		/// </summary>
		public byte Features {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 1.
		/// </summary>
		public byte SectorCount {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 1);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 1);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 2.
		/// </summary>
		public byte SectorNumber {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 2);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 2);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 3.
		/// </summary>
		public byte CylinderLow {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 3);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 3);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 4.
		/// </summary>
		public byte CylinderHigh {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 4);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 4);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 5.
		/// </summary>
		public byte DriveHead {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 5);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 5);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 6.
		/// </summary>
		public byte Command {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 6);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 6);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Byte 7, the last byte of the 8-byte block.
		/// </summary>
		public byte Selected {
			get {
				byte result;
				BufferSpan span = BufferSpan.Advance(ref Storage, 7);
				result = BufferSpan.ToCursor(ref span).ReadByte();
				return result;
			}
			set {
				BufferSpan span = BufferSpan.Advance(ref Storage, 7);
				BufferSpan.ToCursor(ref span).WriteByte(value);
			}
		}

		/// <summary>
		/// Reuses the other instance's Storage.
		/// </summary>
		public Flags(Flags other) {
			Storage = other.Storage;
		}

		public Flags(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 8-byte array at position 0.
		/// </summary>
		public Flags() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Flags Wrap(Flags flags) {
			return flags;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Flags flags) {
			BufferPosition result = BufferSpan.ToPosition(ref flags.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Flags flags) {
			BufferSpan result = flags.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 8 bytes from the source's first byte into this Storage. Frame.SetFlags
		/// uses it to fill offsets 4..11 of a frame.
		/// </summary>
		[SpecialName]
		public Flags CopyFrom(Flags source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Frame relies on this length: its Flags block covers offsets 4..11.
		/// </summary>
		public static uint Size() {
			return 8u;
		}
	}

	/// <summary>
	/// A value type holding one Segment reference. A default RecordSet has a null segment, and
	/// IsSame handles that case explicitly.
	/// </summary>
	public struct RecordSet
	{

		/// <summary>
		/// Can be null for a default-constructed set or for one built from a null Segment.
		/// </summary>
		private Segment segment;

		/// <summary>
		/// The ": this()" call zero-initializes the struct before segment is assigned a new Segment
		/// over the given storage.
		/// </summary>
		public RecordSet(BufferSpan storage)
			: this() {
			segment = new Segment(storage);
		}

		/// <summary>
		/// Stores the reference as given; a null value is accepted.
		/// </summary>
		public RecordSet(Segment value) {
			segment = value;
		}

		/// <summary>
		/// Same as the Segment constructor.
		/// </summary>
		[SpecialName]
		public static RecordSet FromSegment(Segment value) {
			return new RecordSet(value);
		}

		/// <summary>
		/// Same as the BufferSpan constructor.
		/// </summary>
		[SpecialName]
		public static RecordSet FromStorage(BufferSpan storage) {
			return new RecordSet(storage);
		}

		/// <summary>
		/// Returns the segment's Storage through Segment.ToSpan. Because that reads
		/// segment.Storage, a null segment throws here, which is why IsSame never calls this on a
		/// null side.
		/// </summary>
		[SpecialName]
		public static BufferSpan ToStorage(RecordSet set) {
			return Segment.ToSpan(set.segment);
		}

		/// <summary>
		/// Returns the same reference as ReadSegment and SegmentOf.
		/// </summary>
		[SpecialName]
		public Segment GetSegment() {
			return this.segment;
		}

		[SpecialName]
		public Segment ReadSegment() {
			return this.segment;
		}

		[SpecialName]
		[return : MarshalAs(UnmanagedType.U1)]
		public static bool IsSame(RecordSet left, RecordSet right) {
			bool result;
			if (left.segment == null && right.segment == null) {
				result = true;
			} else {
				BufferSpan first, second, present, empty;
				// Only the right side is read through ToStorage here, since the left segment is
				// null.
				if (left.segment == null) {
					BufferSpan missing;
					BufferSpan existing = ToStorage(right);
					missing = BufferSpan.CastFromValue(null);
					result = BufferSpan.AreEqual(ref missing, ref existing);
				} else if (right.segment == null) {
					empty = BufferSpan.CastFromValue(null);
					present = ToStorage(left);
					result = BufferSpan.AreEqual(ref present, ref empty);
				} else {
					second = ToStorage(right);
					first = ToStorage(left);
					result = BufferSpan.AreEqual(ref first, ref second);
				}
			}
			return result;
		}

		[SpecialName]
		[return : MarshalAs(UnmanagedType.U1)]
		public static bool IsDifferent(RecordSet left, RecordSet right) {
			return !IsSame(left, right);
		}

		/// <summary>
		/// Static access to the wrapped segment; it can return null.
		/// </summary>
		[SpecialName]
		public static Segment SegmentOf(RecordSet set) {
			return set.segment;
		}

		/// <summary>
		/// Treats the segment's storage as an array of 256-byte entries and computes index *
		/// Segment.Size() as an int. For example, index 3 gives offset 768, and index 0 is the
		/// segment's own start. A null segment throws on access.
		/// </summary>
		[IndexerName("Entry")]
		public Segment this[int index] {
			get {
				// Returns a new Segment view at that offset; nothing is copied.
				return new Segment(BufferSpan.Advance(ref segment.Storage, (int)Segment.Size() * index));
			}
			set {
				BufferPosition position;
				// The setter copies 256 bytes from the start of value's storage into the computed
				// slot; the value object itself is not kept.
				BufferSpan target = BufferSpan.Advance(ref segment.Storage, (int)Segment.Size() * index);
				position = BufferSpan.ToPosition(ref value.Storage);
				BufferSpan.Copy(ref position, ref target, (int)Segment.Size());
			}
		}
	}

	/// <summary>
	/// A 256-byte layout made mostly of 16-bit words at even offsets, plus two 32-bit fields and
	/// several byte ranges. The ranges are Header at 14..19, Body at 20..39, Data at 46..53, Extra
	/// at 54..93 and Tail from 128.
	/// </summary>
	public class Segment
	{

		/// <summary>
		/// All properties read and write relative to this span on each access.
		/// </summary>
		public BufferSpan Storage;
		/// <summary>
		/// The first of seven 16-bit words at offsets 0, 2, 4 ... 12. Each one is read through
		/// ArrayCursor.FromWordCursor.
		/// </summary>
		public ushort First {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Second {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 2);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 2);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Third {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 4);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 4);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// The 16-bit word at offset 6.
		/// </summary>
		public ushort NumberOfHeads {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 6);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 6);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Fifth {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 8);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 8);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// The 16-bit word at offset 10.
		/// </summary>
		public ushort BytesPerSector {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 10);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 10);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// The 16-bit word at offset 12, the last of the leading words.
		/// </summary>
		public ushort SectorsPerTrack {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// A word cursor at offset 14. The next view starts at 20, which leaves 6 bytes, or three
		/// words, for it.
		/// </summary>
		public ArrayCursor Header {
			get {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 14);
				cursor = ArrayCursor.FromWordCursor(ref span);
				return cursor;
			}
		}

		/// <summary>
		/// Bytes 20..39, 20 bytes, ending where Mode begins.
		/// </summary>
		public BufferSpan Body {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 20);
				return span;
			}
		}

		/// <summary>
		/// The 16-bit word at offset 40.
		/// </summary>
		public ushort Mode {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 40);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 40);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Code {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 42);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 42);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Level {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 44);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 44);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// Bytes 46..53, 8 bytes, ending where Extra begins.
		/// </summary>
		public BufferSpan Data {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 46);
				return span;
			}
		}

		/// <summary>
		/// Bytes 54..93, 40 bytes, ending where Width begins.
		/// </summary>
		public BufferSpan Extra {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 54);
				return span;
			}
		}

		/// <summary>
		/// The 16-bit word at offset 94. The words continue every 2 bytes through offset 112.
		/// </summary>
		public ushort Width {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 94);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 94);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Height {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 96);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 96);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Depth {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 98);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 98);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Scale {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 100);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 100);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Rotation {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 102);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 102);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Value104 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 104);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 104);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Value106 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 106);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 106);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Value108 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 108);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 108);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Value110 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 110);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 110);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		public ushort Value112 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 112);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 112);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// A 32-bit value at bytes 114..117, read through UInt32Cursor rather than the word cursor.
		/// The offset is not a multiple of 4.
		/// </summary>
		public uint Value114 {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 114);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 114);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// The 16-bit word at offset 118, between the two 32-bit fields.
		/// </summary>
		public ushort Value118 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 118);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 118);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// A 32-bit value at bytes 120..123.
		/// </summary>
		public uint TotalSectors {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 120);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 120);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// The 16-bit word at offset 124.
		/// </summary>
		public ushort Value124 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 124);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 124);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// The 16-bit word at offset 126, the last named field before Tail.
		/// </summary>
		public ushort Value126 {
			get {
				ushort result;
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 126);
				cursor = ArrayCursor.FromWordCursor(ref span);
				result = ArrayCursor.ToReader(ref cursor).ReadUInt16();
				return result;
			}
			set {
				ArrayCursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 126);
				cursor = ArrayCursor.FromWordCursor(ref span);
				ArrayCursor.ToReader(ref cursor).WriteUInt16(value);
			}
		}

		/// <summary>
		/// Bytes 128..255, the second half of the 256-byte segment.
		/// </summary>
		public BufferSpan Tail {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 128);
				return span;
			}
		}

		/// <summary>
		/// Reuses the other segment's Storage.
		/// </summary>
		public Segment(Segment other) {
			Storage = other.Storage;
		}

		public Segment(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 256-byte array at position 0.
		/// </summary>
		public Segment() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Segment Wrap(Segment segment) {
			return segment;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Segment segment) {
			BufferPosition result = BufferSpan.ToPosition(ref segment.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Segment segment) {
			BufferSpan result = segment.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 256 bytes from the source's first byte into this Storage and returns
		/// this.
		/// </summary>
		[SpecialName]
		public Segment CopyFrom(Segment source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Total length. RecordSet's indexer also uses it as the stride between entries.
		/// </summary>
		public static uint Size() {
			return 256u;
		}
	}

	public partial class Envelope
	{
		/// <summary>
		/// Layout: a 24-byte Summary at offsets 0..23, then a Stamp at 24..31, then Tail from 32.
		/// </summary>
		public BufferSpan Storage;
		/// <summary>
		/// Builds a Summary over this envelope's storage at offset 0 and returns it through the ref
		/// parameter.
		/// </summary>
		[SpecialName]
		public void GetSummary(ref Summary summary) {
			BufferSpan span = BufferSpan.Advance(ref Storage, 0);
			summary = new Summary(span);
		}

		/// <summary>
		/// Copies 24 bytes into offsets 0..23. That range includes the Summary's own Stamp at 0..7,
		/// which is separate from the envelope's Stamp at 24.
		/// </summary>
		[SpecialName]
		public void SetSummary(Summary summary) {
			Summary target = new Summary(BufferSpan.Advance(ref Storage, 0));
			target.CopyFrom(summary);
		}

		[SpecialName]
		public void GetStamp(ref Stamp stamp) {
			// Offset 24 equals Summary.Size(). Resizing Summary also means moving Tail.
			BufferSpan span = BufferSpan.Advance(ref Storage, (int)Summary.Size());
			stamp = new Stamp(span);
		}

		/// <summary>
		/// Copies Stamp.Size() = 8 bytes into offsets 24..31.
		/// </summary>
		[SpecialName]
		public void SetStamp(Stamp stamp) {
			Stamp target = new Stamp(BufferSpan.Advance(ref Storage, (int)Summary.Size()));
			target.CopyFrom(stamp);
		}

		/// <summary>
		/// The offset 32 is hard-coded; it equals Summary.Size() + Stamp.Size() = 24 + 8.
		/// </summary>
		public BufferSpan Tail {
			get {
				BufferSpan span = BufferSpan.Advance(ref Storage, 32);
				return span;
			}
		}

		/// <summary>
		/// Reuses the other envelope's Storage.
		/// </summary>
		public Envelope(Envelope other) {
			Storage = other.Storage;
		}

		public Envelope(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed array of Size() bytes at position 0.
		/// </summary>
		public Envelope() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Envelope Wrap(Envelope envelope) {
			return envelope;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Envelope envelope) {
			BufferPosition result = BufferSpan.ToPosition(ref envelope.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Envelope envelope) {
			BufferSpan result = envelope.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() bytes from the start of the source into this Storage and returns this.
		/// </summary>
		[SpecialName]
		public Envelope CopyFrom(Envelope source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}
	}

	/// <summary>
	/// An 8-byte record holding a single unsigned 64-bit value.
	/// </summary>
	public class Stamp
	{
		public BufferSpan Storage;
		/// <summary>
		/// Bytes 0..7, read and written through a UInt64Cursor built fresh on each access.
		/// </summary>
		public ulong Value {
			get {
				ulong result;
				UInt64Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = UInt64Cursor.FromCursor(ref span);
				result = UInt64Cursor.ToReader(ref cursor).ReadUInt64();
				return result;
			}
			set {
				UInt64Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 0);
				cursor = UInt64Cursor.FromCursor(ref span);
				UInt64Cursor.ToReader(ref cursor).WriteUInt64(value);
			}
		}

		/// <summary>
		/// Reuses the other stamp's Storage.
		/// </summary>
		public Stamp(Stamp other) {
			Storage = other.Storage;
		}

		public Stamp(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 8-byte array at position 0.
		/// </summary>
		public Stamp() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Stamp Wrap(Stamp stamp) {
			return stamp;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Stamp stamp) {
			BufferPosition result = BufferSpan.ToPosition(ref stamp.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Stamp stamp) {
			BufferSpan result = stamp.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 8 bytes from the start of the source and returns this.
		/// </summary>
		[SpecialName]
		public Stamp CopyFrom(Stamp source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Summary uses this value to place Total, and Envelope uses it through SetStamp.
		/// </summary>
		public static uint Size() {
			return 8u;
		}
	}

	/// <summary>
	/// A 24-byte record: a Stamp at 0..7, then four 32-bit fields at 8, 12, 16 and 20.
	/// </summary>
	public class Summary
	{
		public BufferSpan Storage;
		/// <summary>
		/// Builds a Stamp over this summary's storage at offset 0 and returns it through the ref
		/// parameter.
		/// </summary>
		[SpecialName]
		public void GetStamp(ref Stamp stamp) {
			BufferSpan span = BufferSpan.Advance(ref Storage, 0);
			stamp = new Stamp(span);
		}

		/// <summary>
		/// Copies 8 bytes into offsets 0..7.
		/// </summary>
		[SpecialName]
		public void SetStamp(Stamp stamp) {
			Stamp target = new Stamp(BufferSpan.Advance(ref Storage, 0));
			target.CopyFrom(stamp);
		}

		/// <summary>
		/// Its offset is computed from Stamp.Size(), giving 8. The fields at 12, 16 and 20 are
		/// hard-coded, so resizing Stamp moves Total but not them.
		/// </summary>
		public uint Total {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, (int)Stamp.Size());
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, (int)Stamp.Size());
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 12..15.
		/// </summary>
		public uint TracksPerCylinder {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 12);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 16..19.
		/// </summary>
		public uint SectorsPerTrack {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 16);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 16);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Bytes 20..23, the last field of the record.
		/// </summary>
		public uint BytesPerSector {
			get {
				uint result;
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 20);
				cursor = UInt32Cursor.FromCursor(ref span);
				result = UInt32Cursor.ToReader(ref cursor).ReadUInt32();
				return result;
			}
			set {
				UInt32Cursor cursor;
				BufferSpan span = BufferSpan.Advance(ref Storage, 20);
				cursor = UInt32Cursor.FromCursor(ref span);
				UInt32Cursor.ToReader(ref cursor).WriteUInt32(value);
			}
		}

		/// <summary>
		/// Reuses the other summary's Storage.
		/// </summary>
		public Summary(Summary other) {
			Storage = other.Storage;
		}

		public Summary(BufferSpan storage) {
			Storage = storage;
		}

		/// <summary>
		/// Allocates a zeroed 24-byte array at position 0.
		/// </summary>
		public Summary() {
			Storage = new BufferSpan(new ByteArrayBuffer(new byte[Size()]), 0);
		}

		[SpecialName]
		public static Summary Wrap(Summary summary) {
			return summary;
		}

		[SpecialName]
		public static BufferPosition ToPosition(Summary summary) {
			BufferPosition result = BufferSpan.ToPosition(ref summary.Storage);
			return result;
		}

		[SpecialName]
		public static BufferSpan ToSpan(Summary summary) {
			BufferSpan result = summary.Storage;
			return result;
		}

		/// <summary>
		/// Copies Size() = 24 bytes from the source's first byte into this Storage and returns
		/// this.
		/// </summary>
		[SpecialName]
		public Summary CopyFrom(Summary source) {
			BufferPosition position = BufferSpan.ToPosition(ref source.Storage);
			BufferSpan.Copy(ref position, ref Storage, (int)Size());
			return this;
		}


		/// <summary>
		/// Envelope relies on this length to place its Stamp at offset 24.
		/// </summary>
		public static uint Size() {
			return 24u;
		}
	}
}
