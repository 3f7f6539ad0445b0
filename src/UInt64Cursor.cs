/*
 * Writable cursor over a WritableBuffer addressing 64-bit values, kept as a buffer reference and a
 * byte offset that every index or count scales by eight. It can allocate its own byte array or
 * wrap a BufferSpan or RawUInt64Cursor, and convert back to a span, raw cursor or UInt64Reader
 * over the same buffer and offset. CopyFromRaw and Fill work in bytes rather than elements.
 * Equality requires the same buffer instance and the same offset.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;
		using System.Windows.Forms;

		public struct UInt64Cursor
		{
				public WritableBuffer Memory;
				public int Offset;
				public UInt64Cursor(uint count)
				{
						// Allocates count * 8 bytes from offset zero: count 4 gives a 32-byte
						// zero-filled array.
						this.Memory = new ByteArrayBuffer(new byte[(int)count * 8]);
						this.Offset = 0;
				}

				public UInt64Cursor(WritableBuffer memory, int offset)
				{
						this.Memory = memory;
						this.Offset = offset;
				}

				[SpecialName()]
				public static UInt64Cursor FromCursor(ref BufferSpan span)
				{
						UInt64Cursor cursor = new UInt64Cursor(span.Buffer, span.Offset);
						return cursor;
				}

				[SpecialName()]
				public static UInt64Cursor FromRawCursor(ref RawUInt64Cursor raw)
				{
						// If the raw cursor's buffer is not a WritableBuffer, the as cast leaves
						// Memory null, and writes through the result have no buffer.
						UInt64Cursor cursor = new UInt64Cursor(raw.Memory as WritableBuffer, raw.Offset);
						return cursor;
				}

				[SpecialName()]
				public static UInt64Cursor Unbox(ValueType boxed)
				{
						UInt64Cursor result, copy;
						// A null box gives default(UInt64Cursor); a non-null box must hold a
						// UInt64Cursor or the cast throws.
						if (object.ReferenceEquals(boxed, null))
						{
								UInt64Cursor empty;
								empty = default(UInt64Cursor);
								result = empty;
						}
						else
						{
								copy = new UInt64Cursor(((UInt64Cursor)boxed).Memory, ((UInt64Cursor)boxed).Offset);
								result = copy;
						}
						return result;
				}

				[SpecialName()]
				[return: MarshalAsAttribute(UnmanagedType.U1)]
				public static bool Equal(ValueType left, ValueType right)
				{
						bool result;
						if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
						{
								result = true;
						}
						else
						{
								// If only one side is null, the result is whether the other side's
								// Memory is null; its offset is ignored.
								if (object.ReferenceEquals(right, null))
								{
										result = object.ReferenceEquals(((UInt64Cursor)left).Memory, null);
								}
								else
								{
										if (object.ReferenceEquals(left, null))
										{
												result = object.ReferenceEquals(((UInt64Cursor)right).Memory, null);
										}
										else
										{
												int same;
												// Buffers are matched by reference, so two separate
												// buffers with equal contents compare unequal.
												if (object.ReferenceEquals(((UInt64Cursor)left).Memory, ((UInt64Cursor)right).Memory) && ((UInt64Cursor)left).Offset == ((UInt64Cursor)right).Offset)
												{
														same = 1;
												}
												else
												{
														same = 0;
												}
												result = same != 0;
										}
								}
						}
						return result;
				}

				[SpecialName()]
				[return: MarshalAsAttribute(UnmanagedType.U1)]
				public static bool Equal(ref UInt64Cursor left, ref UInt64Cursor right)
				{
						int same;
						if (object.ReferenceEquals(left.Memory, right.Memory) && left.Offset == right.Offset)
						{
								same = 1;
						}
						else
						{
								same = 0;
						}
						bool result = same != 0;
						return result;
				}

				[SpecialName()]
				[return: MarshalAsAttribute(UnmanagedType.U1)]
				public static bool NotEqual(ValueType left, ValueType right)
				{
						bool result = (Equal(left, right) ? 0 : 1) != 0;
						return result;
				}

				[SpecialName()]
				[return: MarshalAsAttribute(UnmanagedType.U1)]
				public static bool NotEqual(ref UInt64Cursor left, ref UInt64Cursor right)
				{
						bool result = (Equal(ref left, ref right) ? 0 : 1) != 0;
						return result;
				}

				[IndexerName("Item")]
				public ulong this[int index]
				{
						[SpecialName()]
						get
						{
								ulong result = this.Memory.ReadUInt64(this.Offset + index * 8);
								return result;
						}
						[SpecialName()]
						set
						{
								// Writes at the same byte position, Offset + index * 8, that the
								// getter reads for that index.
								this.Memory.WriteUInt64(this.Offset + index * 8, value);
						}
				}

				[SpecialName()]
				public static UInt64Cursor Advance(ref UInt64Cursor cursor, int count)
				{
						// Returns a fresh cursor and leaves the argument untouched, despite the
						// ref; count 3 moves 24 bytes.
						UInt64Cursor moved = new UInt64Cursor(cursor.Memory, cursor.Offset + count * 8);
						return moved;
				}

				[SpecialName()]
				public static int Distance(ref UInt64Cursor left, ref UInt64Cursor right)
				{
						// Integer division drops the remainder: offsets 48 and 0 give 6, and
						// offsets 12 and 0 give 1.
						int result = (left.Offset - right.Offset) / 8;
						return result;
				}

				[SpecialName()]
				public static UInt64Cursor Retreat(ref UInt64Cursor cursor, int count)
				{
						UInt64Cursor moved = new UInt64Cursor(cursor.Memory, cursor.Offset - count * 8);
						return moved;
				}

				[SpecialName()]
				public static UInt64Cursor.UInt64Reader ToReader(ref UInt64Cursor cursor)
				{
						UInt64Cursor.UInt64Reader result = new UInt64Cursor.UInt64Reader(cursor.Memory, cursor.Offset);
						return result;
				}

				[SpecialName()]
				public static RawUInt64Cursor ToRawCursor(ref UInt64Cursor cursor)
				{
						RawUInt64Cursor raw = new RawUInt64Cursor(cursor.Memory, cursor.Offset);
						return raw;
				}

				/// <summary>
				/// count goes straight to CopyBytes as a byte count, so copying three 64-bit values
				/// needs count 24. Reading starts at source.Offset and writing at target.Offset.
				/// </summary>
				public static void CopyFromRaw(ref RawUInt64Cursor source, ref UInt64Cursor target, int count)
				{
						// WritableBuffer.CopyBytes copies count bytes from source into the target
						// buffer.
						target.Memory.CopyBytes(target.Offset, source.Memory, source.Offset, count);
				}

				/// <summary>
				/// Fixed position over the cursor's buffer that reads or writes one 64-bit value at
				/// that offset, with no index.
				/// </summary>
				public class UInt64Reader
				{
						private WritableBuffer memory;
						private int offset;
						public UInt64Reader(WritableBuffer memory, int offset)
						{
								this.memory = memory;
								this.offset = offset;
						}

						[SpecialName()]
						public ulong ReadUInt64()
						{
								ulong result = this.memory.ReadUInt64(this.offset);
								return result;
						}

						public void WriteUInt64(ulong value)
						{
								this.memory.WriteUInt64(this.offset, value);
						}
				}

				/// <summary>
				/// count is a byte count: clearing one 64-bit value takes count 8. Bytes are
				/// written one at a time from Offset onward.
				/// </summary>
				public static void Fill(UInt64Cursor cursor, byte value, int count)
				{
						for (int index = 0; index < count; index++)
						{
								cursor.Memory.WriteByte(cursor.Offset + index, value);
						}
				}

				[SpecialName()]
				public static BufferSpan ToCursor(ref UInt64Cursor cursor)
				{
						// The offset passes over as a raw byte offset, without scaling by eight.
						BufferSpan span = new BufferSpan(cursor.Memory, cursor.Offset);
						return span;
				}
		}
}
