/*
 * Read-only cursor over a ReadableBuffer that addresses 64-bit values, stored as a buffer
 * reference and a byte offset. Every index or count is multiplied by eight bytes before it touches
 * the offset. Two cursors are equal only with the same buffer instance and offset. In the boxed
 * overloads, a null reference equals a cursor whose Memory is null. Cursors come from a
 * BufferPosition and convert back to one, or to a box, keeping both values.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;
		using System.Windows.Forms;

		public struct RawUInt64Cursor
		{
				public ReadableBuffer Memory;
				public int Offset;
				public RawUInt64Cursor(ReadableBuffer memory, int offset)
				{
						this.Memory = memory;
						this.Offset = offset;
				}

				[SpecialName()]
				public static RawUInt64Cursor FromLocation(ref BufferPosition location)
				{
						RawUInt64Cursor cursor = new RawUInt64Cursor(location.Storage, location.Offset);
						return cursor;
				}

				[SpecialName()]
				public static RawUInt64Cursor Unbox(ValueType boxed)
				{
						RawUInt64Cursor result, copy;
						// A null box becomes the default cursor with a null buffer and zero
						// offset; a box of another type makes the cast throw.
						if (object.ReferenceEquals(boxed, null))
						{
								RawUInt64Cursor empty;
								empty = default(RawUInt64Cursor);
								result = empty;
						}
						else
						{
								copy = new RawUInt64Cursor(((RawUInt64Cursor)boxed).Memory, ((RawUInt64Cursor)boxed).Offset);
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
								// If only one argument is null, equality holds exactly when the
								// other cursor has no buffer, whatever its offset.
								if (object.ReferenceEquals(right, null))
								{
										result = object.ReferenceEquals(((RawUInt64Cursor)left).Memory, null);
								}
								else
								{
										if (object.ReferenceEquals(left, null))
										{
												result = object.ReferenceEquals(((RawUInt64Cursor)right).Memory, null);
										}
										else
										{
												int same;
												// Buffer identity is checked by reference, so equal
												// bytes in separate buffers still compare unequal.
												if (object.ReferenceEquals(((RawUInt64Cursor)left).Memory, ((RawUInt64Cursor)right).Memory) && ((RawUInt64Cursor)left).Offset == ((RawUInt64Cursor)right).Offset)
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
				public static bool Equal(ref RawUInt64Cursor left, ref RawUInt64Cursor right)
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
				public static bool NotEqual(ref RawUInt64Cursor left, ref RawUInt64Cursor right)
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
								// Offset 16, index 1 reads the 64-bit value at byte 24; the index
								// may be negative as long as the resulting byte position is valid
								// for ReadUInt64.
								ulong result = this.Memory.ReadUInt64(this.Offset + index * 8);
								return result;
						}
				}

				[SpecialName()]
				public static RawUInt64Cursor Advance(ref RawUInt64Cursor cursor, int count)
				{
						// Produces a new cursor and does not modify the ref argument; count 2
						// moves 16 bytes forward.
						RawUInt64Cursor moved = new RawUInt64Cursor(cursor.Memory, cursor.Offset + count * 8);
						return moved;
				}

				[SpecialName()]
				public static int Distance(ref RawUInt64Cursor left, ref RawUInt64Cursor right)
				{
						// The byte gap is divided by eight, truncating toward zero: offsets 40 and
						// 8 give 4, and offsets 20 and 8 give 1.
						int result = (left.Offset - right.Offset) / 8;
						return result;
				}

				[SpecialName()]
				public static RawUInt64Cursor Retreat(ref RawUInt64Cursor cursor, int count)
				{
						// Moves back by count * 8 bytes; nothing stops the offset from going below
						// zero.
						RawUInt64Cursor moved = new RawUInt64Cursor(cursor.Memory, cursor.Offset - count * 8);
						return moved;
				}

				[SpecialName()]
				public static RawUInt64Cursor.RawUInt64Box ToBox(ref RawUInt64Cursor cursor)
				{
						RawUInt64Cursor.RawUInt64Box result = new RawUInt64Cursor.RawUInt64Box(cursor.Memory, cursor.Offset);
						return result;
				}

				[SpecialName()]
				public static BufferPosition ToLocation(ref RawUInt64Cursor cursor)
				{
						BufferPosition location = new BufferPosition(cursor.Memory, cursor.Offset);
						return location;
				}

				public class RawUInt64Box
				{
						private ReadableBuffer memory;
						private int offset;
						public RawUInt64Box(ReadableBuffer memory, int offset)
						{
								this.memory = memory;
								this.offset = offset;
						}
				}
		}
}
