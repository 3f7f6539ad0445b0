/*
 * Read-only cursor over a ReadableBuffer that addresses 32-bit values, stored as a buffer
 * reference plus a byte offset. Element counts and indexes are scaled by four bytes in the
 * indexer, Advance, Retreat and Distance. Equality needs the same buffer instance and the same
 * offset. The ValueType overloads treat a null reference as matching a cursor with no buffer. It
 * can be built from a BufferSpan or BufferPosition, and converted back to a position or a box
 * without changing either value.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;
		using System.Windows.Forms;

		public struct RawUInt32Cursor
		{
				public ReadableBuffer Memory;
				public int Offset;
				public RawUInt32Cursor(ReadableBuffer memory, int offset)
				{
						this.Memory = memory;
						this.Offset = offset;
				}

				[SpecialName()]
				public static RawUInt32Cursor FromCursor(ref BufferSpan span)
				{
						RawUInt32Cursor cursor = new RawUInt32Cursor(span.Buffer, span.Offset);
						return cursor;
				}

				[SpecialName()]
				public static RawUInt32Cursor FromLocation(ref BufferPosition location)
				{
						RawUInt32Cursor cursor = new RawUInt32Cursor(location.Storage, location.Offset);
						return cursor;
				}

				[SpecialName()]
				public static RawUInt32Cursor Unbox(ValueType boxed)
				{
						RawUInt32Cursor result, copy;
						// A null box gives default(RawUInt32Cursor) with a null buffer; any other
						// box must hold this type or the cast throws.
						if (object.ReferenceEquals(boxed, null))
						{
								RawUInt32Cursor empty;
								empty = default(RawUInt32Cursor);
								result = empty;
						}
						else
						{
								copy = new RawUInt32Cursor(((RawUInt32Cursor)boxed).Memory, ((RawUInt32Cursor)boxed).Offset);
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
								// With one side null, the result depends only on whether the other
								// side's Memory is null, not on its offset.
								if (object.ReferenceEquals(right, null))
								{
										result = object.ReferenceEquals(((RawUInt32Cursor)left).Memory, null);
								}
								else
								{
										if (object.ReferenceEquals(left, null))
										{
												result = object.ReferenceEquals(((RawUInt32Cursor)right).Memory, null);
										}
										else
										{
												int same;
												// The buffers must be the same instance; equal
												// contents in two different buffers do not count.
												if (object.ReferenceEquals(((RawUInt32Cursor)left).Memory, ((RawUInt32Cursor)right).Memory) && ((RawUInt32Cursor)left).Offset == ((RawUInt32Cursor)right).Offset)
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
				public static bool Equal(ref RawUInt32Cursor left, ref RawUInt32Cursor right)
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
				public static bool NotEqual(ref RawUInt32Cursor left, ref RawUInt32Cursor right)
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
								// Reads at Offset + index * 4, so with Offset 8, index 2 reads the
								// 32-bit value at byte 16.
								uint result = this.Memory.ReadUInt32(this.Offset + index * 4);
								return result;
						}
				}

				[SpecialName()]
				public static RawUInt32Cursor Advance(ref RawUInt32Cursor cursor, int count)
				{
						// Returns a new cursor and leaves the argument unchanged, even though it
						// is passed by ref; a count of 3 moves 12 bytes.
						RawUInt32Cursor moved = new RawUInt32Cursor(cursor.Memory, cursor.Offset + count * 4);
						return moved;
				}

				[SpecialName()]
				public static int Distance(ref RawUInt32Cursor left, ref RawUInt32Cursor right)
				{
						// Integer division drops any remainder: offsets 14 and 2 give 3, and
						// offsets 7 and 2 also give 1, with the odd byte lost.
						int result = (left.Offset - right.Offset) / 4;
						return result;
				}

				[SpecialName()]
				public static RawUInt32Cursor Retreat(ref RawUInt32Cursor cursor, int count)
				{
						RawUInt32Cursor moved = new RawUInt32Cursor(cursor.Memory, cursor.Offset - count * 4);
						return moved;
				}

				[SpecialName()]
				public static RawUInt32Cursor.RawUInt32Box ToBox(ref RawUInt32Cursor cursor)
				{
						RawUInt32Cursor.RawUInt32Box result = new RawUInt32Cursor.RawUInt32Box(cursor.Memory, cursor.Offset);
						return result;
				}

				[SpecialName()]
				public static BufferPosition ToLocation(ref RawUInt32Cursor cursor)
				{
						BufferPosition location = new BufferPosition(cursor.Memory, cursor.Offset);
						return location;
				}

				public class RawUInt32Box
				{
						private ReadableBuffer memory;
						private int offset;
						public RawUInt32Box(ReadableBuffer memory, int offset)
						{
								this.memory = memory;
								this.offset = offset;
						}
				}
		}
}
