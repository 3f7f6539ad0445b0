/*
 * Wraps one Summary reference in a value type and converts it to and from BufferSpan cursors.
 * Equality is decided on the span that Summary.ToSpan produces. A null slot stands in as
 * BufferSpan.CastFromValue(null), so a null handle can equal a non-null one whose span compares
 * equal to that value. The indexer treats the slot's Storage as an array of records, each
 * Summary.Size() bytes long.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;
		using System.Windows.Forms;

		public struct PointerHandle
		{
				/// <summary>
				/// Null in default(PointerHandle); Equal and NotEqual accept a null slot on either
				/// side.
				/// </summary>
				private Summary slot;
				public PointerHandle(BufferSpan cursor)
				{
						slot = new Summary(cursor);
				}

				public PointerHandle(Summary value)
				{
						slot = value;
				}

				[SpecialName()]
				public static PointerHandle FromSlot(Summary value)
				{
						PointerHandle handle = new PointerHandle(value);
						return handle;
				}

				[SpecialName()]
				public static PointerHandle FromCursor(BufferSpan cursor)
				{
						PointerHandle handle = new PointerHandle(cursor);
						return handle;
				}

				[SpecialName()]
				public static BufferSpan ToCursor(PointerHandle handle)
				{
						// Conversion goes through Summary.ToSpan; a null slot is handled only in
						// Equal, not here.
						BufferSpan cursor = Summary.ToSpan(handle.slot);
						return cursor;
				}

				[SpecialName()]
				public Summary GetSlot()
				{
						Summary value = slot;
						return value;
				}

				[SpecialName()]
				public Summary CopySlot()
				{
						Summary value = slot;
						return value;
				}

				[SpecialName()]
				[return: MarshalAsAttribute(UnmanagedType.U1)]
				public static bool Equal(PointerHandle left, PointerHandle right)
				{
						bool result;
						// Two null slots are equal without any span being built.
						if (left.slot == null && right.slot == null)
						{
								result = true;
						}
						else
						{
								BufferSpan first, second, handleCursor, nullCursor;
								// When exactly one slot is null, that side becomes the span from
								// CastFromValue(null) and is compared with the other side's
								// converted span.
								if (left.slot == null)
								{
										BufferSpan empty;
										BufferSpan other = ToCursor(right);
										empty = BufferSpan.CastFromValue(null);
										result = BufferSpan.AreEqual(ref empty, ref other);
								}
								else
								{
										if (right.slot == null)
										{
												nullCursor = BufferSpan.CastFromValue(null);
												handleCursor = ToCursor(left);
												result = BufferSpan.AreEqual(ref handleCursor, ref nullCursor);
										}
										else
										{
												second = ToCursor(right);
												first = ToCursor(left);
												result = BufferSpan.AreEqual(ref first, ref second);
										}
								}
						}
						return result;
				}

				[SpecialName()]
				[return: MarshalAsAttribute(UnmanagedType.U1)]
				public static bool NotEqual(PointerHandle left, PointerHandle right)
				{
						// Plain negation of Equal, so its null rules apply unchanged.
						bool result = (Equal(left, right) ? 0 : 1) != 0;
						return result;
				}

				[SpecialName()]
				public static Summary ToSlot(PointerHandle handle)
				{
						Summary value = handle.slot;
						return value;
				}

				[IndexerName("Item")]
				public Summary this[int index]
				{
						[SpecialName()]
						get
						{
								// The byte offset from the slot's storage is Summary.Size() *
								// index; if Size() were 16, index 3 would start 48 bytes in. A new
								// Summary is built over that position.
								Summary item = new Summary(BufferSpan.Advance(ref slot.Storage, (int)Summary.Size() * index));
								return item;
						}
						[SpecialName()]
						set
						{
								BufferPosition source;
								BufferSpan target = BufferSpan.Advance(ref slot.Storage, (int)Summary.Size() * index);
								source = BufferSpan.ToPosition(ref value.Storage);
								// Copies exactly Summary.Size() bytes from the start of value's
								// storage into the record at index, overwriting it in place.
								BufferSpan.Copy(ref source, ref target, (int)Summary.Size());
						}
				}
		}
}
