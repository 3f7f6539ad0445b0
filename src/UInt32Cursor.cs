/*
 * Writable counterpart of RawUInt32Cursor: a WritableBuffer plus a byte offset, addressing 32-bit
 * values whose index is scaled by four bytes for both reads and writes. It can allocate its own
 * byte array, be built from a BufferSpan or a RawUInt32Cursor, and turn back into a span,
 * position, raw cursor or UInt32Reader over the same buffer and offset. Equality follows the raw
 * cursors: the same buffer instance and the same offset.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;
		using System.Windows.Forms;

		public struct UInt32Cursor
		{
				public WritableBuffer Memory;
				public int Offset;
				public UInt32Cursor(uint count)
				{
						// Allocates count * 4 bytes and starts at offset zero, so count 5 gives a
						// 20-byte array, zero-filled as every new .NET array is.
						this.Memory = new ByteArrayBuffer(new byte[(int)count * 4]);
						this.Offset = 0;
				}

				public UInt32Cursor(WritableBuffer memory, int offset)
				{
						this.Memory = memory;
						this.Offset = offset;
				}

				[SpecialName()]
				public static UInt32Cursor FromCursor(ref BufferSpan span)
				{
						UInt32Cursor cursor = new UInt32Cursor(span.Buffer, span.Offset);
						return cursor;
				}

				[SpecialName()]
				public static UInt32Cursor FromRawCursor(ref RawUInt32Cursor raw)
				{
						// The as cast leaves Memory null when the raw cursor's buffer is not a
						// WritableBuffer, so later reads or writes through this cursor have no
						// buffer.
						UInt32Cursor cursor = new UInt32Cursor(raw.Memory as WritableBuffer, raw.Offset);
						return cursor;
				}

				[SpecialName()]
				public static UInt32Cursor Unbox(ValueType boxed)
				{
						UInt32Cursor result, copy;
						// A null box yields a cursor with no buffer; otherwise the boxed cursor's
						// buffer and offset are taken as they are.
						if (object.ReferenceEquals(boxed, null))
						{
								UInt32Cursor empty;
								empty = default(UInt32Cursor);
								result = empty;
						}
						else
						{
								copy = new UInt32Cursor(((UInt32Cursor)boxed).Memory, ((UInt32Cursor)boxed).Offset);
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
								// With one side null, the other must have a null Memory to be
								// equal; a non-null argument of another boxed type makes the cast
								// throw.
								if (object.ReferenceEquals(right, null))
								{
										result = object.ReferenceEquals(((UInt32Cursor)left).Memory, null);
								}
								else
								{
										if (object.ReferenceEquals(left, null))
										{
												result = object.ReferenceEquals(((UInt32Cursor)right).Memory, null);
										}
										else
										{
												int same;
												// The buffers must be the same instance, not merely
												// hold the same bytes.
												if (object.ReferenceEquals(((UInt32Cursor)left).Memory, ((UInt32Cursor)right).Memory) && ((UInt32Cursor)left).Offset == ((UInt32Cursor)right).Offset)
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
				public static bool Equal(ref UInt32Cursor left, ref UInt32Cursor right)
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
				public static bool NotEqual(ref UInt32Cursor left, ref UInt32Cursor right)
				{
						bool result = (Equal(ref left, ref right) ? 0 : 1) != 0;
						return result;
				}

				[IndexerName("Item")]
				public uint this[int index]
				{
						[SpecialName()]
						get
						{
								uint result = this.Memory.ReadUInt32(this.Offset + index * 4);
								return result;
						}
						[SpecialName()]
						set
						{
								// Writes at Offset + index * 4, the same byte position the getter
								// reads for that index.
								this.Memory.WriteUInt32(this.Offset + index * 4, value);
						}
				}

				[SpecialName()]
				public static UInt32Cursor Advance(ref UInt32Cursor cursor, int count)
				{
						UInt32Cursor moved = new UInt32Cursor(cursor.Memory, cursor.Offset + count * 4);
						return moved;
				}

				[SpecialName()]
				public static int Distance(ref UInt32Cursor left, ref UInt32Cursor right)
				{
						// Byte difference divided by four with truncation: offsets 20 and 4 give
						// 4, and offsets 10 and 4 give 1.
						int result = (left.Offset - right.Offset) / 4;
						return result;
				}

				[SpecialName()]
				public static UInt32Cursor Retreat(ref UInt32Cursor cursor, int count)
				{
						UInt32Cursor moved = new UInt32Cursor(cursor.Memory, cursor.Offset - count * 4);
						return moved;
				}

				[SpecialName()]
				public static UInt32Cursor.UInt32Reader ToReader(ref UInt32Cursor cursor)
				{
						UInt32Cursor.UInt32Reader result = new UInt32Cursor.UInt32Reader(cursor.Memory, cursor.Offset);
						return result;
				}

				[SpecialName()]
				public static RawUInt32Cursor ToRawCursor(ref UInt32Cursor cursor)
				{
						RawUInt32Cursor raw = new RawUInt32Cursor(cursor.Memory, cursor.Offset);
						return raw;
				}

				/// <summary>
				/// Fixed position over the cursor's buffer that reads or writes one 32-bit value at
				/// that offset, with no index.
				/// </summary>
				public class UInt32Reader
				{
						private WritableBuffer memory;
						private int offset;
						public UInt32Reader(WritableBuffer memory, int offset)
						{
								this.memory = memory;
								this.offset = offset;
						}

						[SpecialName()]
						public uint ReadUInt32()
						{
								uint result = this.memory.ReadUInt32(this.offset);
								return result;
						}

						public void WriteUInt32(uint value)
						{
								this.memory.WriteUInt32(this.offset, value);
						}
				}

				public static void Fill(UInt32Cursor cursor, byte value, int count)
				{
						// count is in bytes, not 32-bit elements: clearing two values needs count
						// 8. Each byte from Offset onward is set to value.
						for (int index = 0; index < count; index++)
						{
								cursor.Memory.WriteByte(cursor.Offset + index, value);
						}
				}

				[SpecialName()]
				public static BufferSpan ToCursor(ref UInt32Cursor cursor)
				{
						// The byte offset passes over unchanged, with no element scaling.
						BufferSpan span = new BufferSpan(cursor.Memory, cursor.Offset);
						return span;
				}

				[SpecialName()]
				public static BufferPosition ToLocation(ref UInt32Cursor cursor)
				{
						BufferPosition location = new BufferPosition(cursor.Memory, cursor.Offset);
						return location;
				}
		}
}
