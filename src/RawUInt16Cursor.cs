/*
 * Read-only cursor over a ReadableBuffer that addresses 16-bit values by element index, keeping a
 * buffer reference and a byte offset. Advance, Retreat and Distance scale counts by two bytes, and
 * the indexer reads at Offset + index * 2. Two cursors are equal only when they share the same
 * buffer instance and the same offset. The ValueType overloads also accept a null reference, which
 * matches a cursor whose Memory is null. ToLocation and ToBox carry the buffer and offset over to
 * other types unchanged.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;
		using System.Windows.Forms;

		public struct RawUInt16Cursor
		{
				public ReadableBuffer Memory;
				public int Offset;
				/// <summary>
				/// A null array leaves Memory null and Offset zero, the same as
				/// default(RawUInt16Cursor), because this() clears both fields first.
				/// </summary>
				private RawUInt16Cursor(ushort[] values) : this()
				{
						if (values != null)
						{
								this.Memory = new UShortArrayMemory(values);
						}
				}

				public RawUInt16Cursor(ReadableBuffer memory, int offset)
				{
						this.Memory = memory;
						this.Offset = offset;
				}

				[SpecialName()]
				public static RawUInt16Cursor FromUShortArray(ushort[] values)
				{
						RawUInt16Cursor cursor = new RawUInt16Cursor(values);
						return cursor;
				}

				[SpecialName()]
				public static RawUInt16Cursor FromLocation(ref BufferPosition location)
				{
						RawUInt16Cursor cursor = new RawUInt16Cursor(location.Storage, location.Offset);
						return cursor;
				}

				[SpecialName()]
				public static RawUInt16Cursor Unbox(ValueType boxed)
				{
						RawUInt16Cursor result, copy;
						// A null box yields the default cursor with no buffer. Otherwise the boxed
						// cursor's buffer and offset are copied into a new one, and a box holding
						// another type makes the cast throw InvalidCastException.
						if (object.ReferenceEquals(boxed, null))
						{
								RawUInt16Cursor empty;
								empty = default(RawUInt16Cursor);
								result = empty;
						}
						else
						{
								copy = new RawUInt16Cursor(((RawUInt16Cursor)boxed).Memory, ((RawUInt16Cursor)boxed).Offset);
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
								// When only one argument is null, the result is whether the other
								// cursor has no buffer. A non-null argument that is not a boxed
								// RawUInt16Cursor makes the cast throw.
								if (object.ReferenceEquals(right, null))
								{
										result = object.ReferenceEquals(((RawUInt16Cursor)left).Memory, null);
								}
								else
								{
										if (object.ReferenceEquals(left, null))
										{
												result = object.ReferenceEquals(((RawUInt16Cursor)right).Memory, null);
										}
										else
										{
												int same;
												// Buffers are compared by reference, not content, so
												// two buffers holding the same bytes still compare
												// unequal.
												if (object.ReferenceEquals(((RawUInt16Cursor)left).Memory, ((RawUInt16Cursor)right).Memory) && ((RawUInt16Cursor)left).Offset == ((RawUInt16Cursor)right).Offset)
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
				public static bool Equal(ref RawUInt16Cursor left, ref RawUInt16Cursor right)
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
				public static bool NotEqual(ref RawUInt16Cursor left, ref RawUInt16Cursor right)
				{
						bool result = (Equal(ref left, ref right) ? 0 : 1) != 0;
						return result;
				}

				[IndexerName("Item")]
				public ushort this[int index]
				{
						[SpecialName()]
						get
						{
								// The element index is scaled to bytes: with Offset 4, index 3
								// reads at byte 10. No bounds check is done here.
								ushort result = this.Memory.ReadUInt16(this.Offset + index * 2);
								return result;
						}
				}

				[SpecialName()]
				public static RawUInt16Cursor Advance(ref RawUInt16Cursor cursor, int count)
				{
						RawUInt16Cursor moved = new RawUInt16Cursor(cursor.Memory, cursor.Offset + count * 2);
						return moved;
				}

				[SpecialName()]
				public static int Distance(ref RawUInt16Cursor left, ref RawUInt16Cursor right)
				{
						// Byte difference divided by two, truncating toward zero: offsets 11 and 4
						// give 3. A left cursor lying before right gives a negative count.
						int result = (left.Offset - right.Offset) / 2;
						return result;
				}

				[SpecialName()]
				public static RawUInt16Cursor Retreat(ref RawUInt16Cursor cursor, int count)
				{
						RawUInt16Cursor moved = new RawUInt16Cursor(cursor.Memory, cursor.Offset - count * 2);
						return moved;
				}

				[SpecialName()]
				public static RawUInt16Cursor.RawUInt16Box ToBox(ref RawUInt16Cursor cursor)
				{
						RawUInt16Cursor.RawUInt16Box result = new RawUInt16Cursor.RawUInt16Box(cursor.Memory, cursor.Offset);
						return result;
				}

				[SpecialName()]
				public static BufferPosition ToLocation(ref RawUInt16Cursor cursor)
				{
						BufferPosition location = new BufferPosition(cursor.Memory, cursor.Offset);
						return location;
				}

				public class RawUInt16Box
				{
						private ReadableBuffer memory;
						private int offset;
						public RawUInt16Box(ReadableBuffer memory, int offset)
						{
								this.memory = memory;
								this.offset = offset;
						}
				}
		}
}
