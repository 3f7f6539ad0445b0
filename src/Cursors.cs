/*
 * Provides value-type cursors that pair an array with an integer offset, so code can walk Node,
 * Part, Frame, Token, Entry, Field, Slot and ExtendedEventBinding arrays by position. A cursor can
 * wrap an existing array, starting at index zero or at a given offset. It can also be built from a
 * count, which allocates a fresh array and leaves the array null if allocation throws. Cursors
 * move with Advanced and, in the ICursor structs, with Increment; both return a new cursor and
 * leave the argument where it was. Two cursors are equal when they share the same array instance
 * and the same offset. Copies of a cursor share one array, so writes made through CurrentRef,
 * FirstRef or the indexers are seen by every copy. The ICursor structs hand out refs to elements,
 * while SlotCursor2 and ItemCursor use an offset-relative indexer whose setter writes into the
 * existing element rather than replacing it.
 */
using System;

namespace Buffers
{
    /// <summary>
    /// A position within a Node array: Items holds the array and Offset the index of the current
    /// element. Copying the struct copies only the array reference, so every copy reads and writes
    /// the same elements.
    /// </summary>
    public struct NodeCursor : ICursor
    {
        /// <summary>
        /// The array being walked, shared with every copy of the cursor; it is null in a default
        /// cursor or after the count constructor failed to allocate.
        /// </summary>
        public Node[] Items;
        /// <summary>
        /// Index of the current element counted from the start of Items. Nothing in this struct
        /// keeps it in range; only dereferencing through CurrentRef fails when it is outside the
        /// array.
        /// </summary>
        public int Offset;

        /// <summary>
        /// Starts at the first element of an existing array without copying it, so later writes
        /// through the cursor change the caller's array.
        /// </summary>
        public NodeCursor(Node[] items)
        {
            Items = items;
            Offset = 0;
        }

        /// <summary>
        /// Wraps an existing array at a given offset, stored exactly as passed, even if it is
        /// negative or past the end.
        /// </summary>
        public NodeCursor(Node[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// Allocates a new array of count default-valued elements and starts the cursor at index
        /// zero.
        /// </summary>
        public NodeCursor(uint count)
        {
            // Any exception during allocation is swallowed and leaves Items null. A count above
            // int.MaxValue either throws in the cast or becomes negative so that creating the
            // array throws, and a very large valid count can run out of memory.
            try
            {
                Items = new Node[(int)count];
            }
            catch (Exception)
            {
                Items = null;
            }

            // Assigned after the try so that every field is set whether or not allocation
            // succeeded.
            Offset = 0;
        }

        /// <summary>
        /// Turns a boxed cursor back into a NodeCursor. Null yields the default cursor, with Items
        /// null and Offset 0. Any other value is unboxed and its two fields copied, so a boxed
        /// value of a different type throws InvalidCastException.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static NodeCursor FromValue(ValueType value)
        {
            NodeCursor result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(NodeCursor);
            }
            else
            {
                result = new NodeCursor(((NodeCursor)value).Items, ((NodeCursor)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Returns a reference to element 0 and ignores Offset entirely. It throws
        /// NullReferenceException when Items is null and IndexOutOfRangeException when the array is
        /// empty.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Node FirstRef(ref NodeCursor cursor)
        {
            return ref cursor.Items[0];
        }

        /// <summary>
        /// Compares two boxed cursors. Two nulls are equal. A null on one side equals a cursor
        /// whose Items is null, whatever its Offset, so a null box and default(NodeCursor) compare
        /// equal. Otherwise both sides must hold the very same array instance and the same Offset;
        /// two distinct arrays with equal contents are unequal. MarshalAs passes the result as a
        /// one-byte bool across interop.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                // Left cannot be null here, because the case where both are null was taken first,
                // so unboxing it is valid.
                result = object.ReferenceEquals(((NodeCursor)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((NodeCursor)right).Items, null);
            }
            else
            {
                // Array identity, not content, decides: cursors at Offset 2 over two separate Node
                // arrays of the same length still compare unequal.
                if (object.ReferenceEquals(((NodeCursor)left).Items, ((NodeCursor)right).Items) && ((NodeCursor)left).Offset == ((NodeCursor)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Same identity-plus-offset rule for cursors passed by reference, with no boxing and no
        /// null-box cases; two default cursors are equal because both arrays are null and both
        /// offsets are 0.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref NodeCursor left, ref NodeCursor right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        /// <summary>
        /// Negation of the boxed AreEqual, so the null rules above carry over unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        /// <summary>
        /// Negation of the by-reference AreEqual.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref NodeCursor left, ref NodeCursor right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// Builds a new cursor on the same array, count positions further on; the argument is only
        /// read, so the caller's cursor stays put. Count may be negative to move back, and the
        /// result is not range-checked: Offset 2 advanced by 5 on a 4-element array gives Offset 7,
        /// which only fails when dereferenced.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static NodeCursor Advanced(ref NodeCursor cursor, int count)
        {
            NodeCursor result;
            NodeCursor moved = new NodeCursor(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        /// <summary>
        /// Returns the array typed as object, or null when none is held.
        /// </summary>
        public object GetItems()
        {
            object items = Items;

            return items;
        }

        /// <summary>
        /// Returns the current offset; the same value is also readable through the public Offset
        /// field.
        /// </summary>
        public int GetOffset()
        {
            int offset = Offset;

            return offset;
        }

        /// <summary>
        /// The cursor arrives by value, so the increment changes only this copy. Callers must keep
        /// the returned cursor: passing Offset 3 returns Offset 4, while the caller's variable
        /// still holds 3.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static NodeCursor Increment(NodeCursor cursor)
        {
            cursor.Offset = cursor.Offset + 1;

            NodeCursor result = cursor;

            return result;
        }

        /// <summary>
        /// Measures positions from right to left: left at 7 and right at 3 give 4, and swapping
        /// them gives -4. Only the offsets are used, so the result describes a real span only when
        /// both cursors walk the same array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static int Distance(ref NodeCursor left, ref NodeCursor right)
        {
            int result = left.Offset - right.Offset;

            return result;
        }

        /// <summary>
        /// Returns a reference to the element at Offset, so assignments through it change the
        /// shared array seen by all copies. An Offset outside the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Node CurrentRef(ref NodeCursor cursor)
        {
            return ref cursor.Items[cursor.Offset];
        }
    }

    /// <summary>
    /// The same array-and-offset cursor as NodeCursor, over Part elements, with the same
    /// construction, comparison and movement rules.
    /// </summary>
    public struct PartCursor : ICursor
    {
        public Part[] Items;
        public int Offset;

        /// <summary>
        /// Begins at index 0 of the caller's array, sharing it rather than copying.
        /// </summary>
        public PartCursor(Part[] items)
        {
            Items = items;
            Offset = 0;
        }

        /// <summary>
        /// Any offset is accepted; checking happens only when an element is dereferenced.
        /// </summary>
        public PartCursor(Part[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// A failed allocation, such as a count beyond int.MaxValue, leaves Items null instead of
        /// letting the exception escape.
        /// </summary>
        public PartCursor(uint count)
        {
            try
            {
                Items = new Part[(int)count];
            }
            catch (Exception)
            {
                Items = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Null becomes the default cursor; anything else must be a boxed PartCursor or the
        /// unboxing cast throws.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static PartCursor FromValue(ValueType value)
        {
            PartCursor result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(PartCursor);
            }
            else
            {
                result = new PartCursor(((PartCursor)value).Items, ((PartCursor)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Always refers to element 0, wherever Offset points, and throws on a null or empty array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Part FirstRef(ref PartCursor cursor)
        {
            return ref cursor.Items[0];
        }

        /// <summary>
        /// A null box matches only a cursor whose Items is null; otherwise equality needs the same
        /// array instance and the same offset.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((PartCursor)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((PartCursor)right).Items, null);
            }
            else
            {
                if (object.ReferenceEquals(((PartCursor)left).Items, ((PartCursor)right).Items) && ((PartCursor)left).Offset == ((PartCursor)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// By-reference comparison of array identity and offset, without the null-box handling.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref PartCursor left, ref PartCursor right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref PartCursor left, ref PartCursor right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// Returns a cursor count steps away on the same array; the source cursor is left unchanged
        /// and no bounds are checked.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static PartCursor Advanced(ref PartCursor cursor, int count)
        {
            PartCursor result;
            PartCursor moved = new PartCursor(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        public object GetItems()
        {
            object items = Items;

            return items;
        }

        public int GetOffset()
        {
            int offset = Offset;

            return offset;
        }

        /// <summary>
        /// Works on a copy, so only the returned cursor is one step further.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static PartCursor Increment(PartCursor cursor)
        {
            cursor.Offset = cursor.Offset + 1;

            PartCursor result = cursor;

            return result;
        }

        /// <summary>
        /// Offset of left minus offset of right, for example 5 and 9 give -4.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static int Distance(ref PartCursor left, ref PartCursor right)
        {
            int result = left.Offset - right.Offset;

            return result;
        }

        /// <summary>
        /// Reference to Items[Offset]; writes through it are visible to every copy, and an
        /// out-of-range Offset throws.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Part CurrentRef(ref PartCursor cursor)
        {
            return ref cursor.Items[cursor.Offset];
        }
    }

    /// <summary>
    /// Frame-array version of the same cursor, behaving like NodeCursor in every member.
    /// </summary>
    public struct FrameCursor : ICursor
    {
        public Frame[] Items;
        public int Offset;

        public FrameCursor(Frame[] items)
        {
            Items = items;
            Offset = 0;
        }

        /// <summary>
        /// Stores the array reference and the offset without validation.
        /// </summary>
        public FrameCursor(Frame[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// Allocates count default frames at index 0, or leaves Items null if the cast or the
        /// allocation throws.
        /// </summary>
        public FrameCursor(uint count)
        {
            try
            {
                Items = new Frame[(int)count];
            }
            catch (Exception)
            {
                Items = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Unboxes a FrameCursor, mapping null to the default cursor with no array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static FrameCursor FromValue(ValueType value)
        {
            FrameCursor result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(FrameCursor);
            }
            else
            {
                result = new FrameCursor(((FrameCursor)value).Items, ((FrameCursor)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Reference to the first frame regardless of Offset.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Frame FirstRef(ref FrameCursor cursor)
        {
            return ref cursor.Items[0];
        }

        /// <summary>
        /// Null on one side is equal only to a cursor without an array; two real cursors must share
        /// the array instance and the offset.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((FrameCursor)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((FrameCursor)right).Items, null);
            }
            else
            {
                if (object.ReferenceEquals(((FrameCursor)left).Items, ((FrameCursor)right).Items) && ((FrameCursor)left).Offset == ((FrameCursor)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref FrameCursor left, ref FrameCursor right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref FrameCursor left, ref FrameCursor right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// For example, Offset 1 advanced by -1 gives Offset 0 on the same array, with the caller's
        /// cursor unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static FrameCursor Advanced(ref FrameCursor cursor, int count)
        {
            FrameCursor result;
            FrameCursor moved = new FrameCursor(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        public object GetItems()
        {
            object items = Items;

            return items;
        }

        public int GetOffset()
        {
            int offset = Offset;

            return offset;
        }

        /// <summary>
        /// Increments a by-value copy and returns it, so callers must assign the result back.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static FrameCursor Increment(FrameCursor cursor)
        {
            cursor.Offset = cursor.Offset + 1;

            FrameCursor result = cursor;

            return result;
        }

        /// <summary>
        /// Signed difference of offsets; the arrays themselves are not compared.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static int Distance(ref FrameCursor left, ref FrameCursor right)
        {
            int result = left.Offset - right.Offset;

            return result;
        }

        /// <summary>
        /// Ref to the frame at Offset, failing when Offset lies outside the array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Frame CurrentRef(ref FrameCursor cursor)
        {
            return ref cursor.Items[cursor.Offset];
        }
    }

    /// <summary>
    /// Token-array version of the same cursor, with the same rules as NodeCursor.
    /// </summary>
    public struct TokenCursor2 : ICursor
    {
        public Token[] Items;
        public int Offset;

        public TokenCursor2(Token[] items)
        {
            Items = items;
            Offset = 0;
        }

        public TokenCursor2(Token[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// Allocates count default tokens; on any allocation failure Items stays null and Offset is
        /// still 0.
        /// </summary>
        public TokenCursor2(uint count)
        {
            try
            {
                Items = new Token[(int)count];
            }
            catch (Exception)
            {
                Items = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Null gives default(TokenCursor2); any other value is unboxed, and a boxed value of
        /// another type throws.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static TokenCursor2 FromValue(ValueType value)
        {
            TokenCursor2 result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(TokenCursor2);
            }
            else
            {
                result = new TokenCursor2(((TokenCursor2)value).Items, ((TokenCursor2)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Reference to Items[0]; Offset plays no part.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Token FirstRef(ref TokenCursor2 cursor)
        {
            return ref cursor.Items[0];
        }

        /// <summary>
        /// Equality follows array identity plus offset, with a null box equal to any cursor that
        /// holds no array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((TokenCursor2)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((TokenCursor2)right).Items, null);
            }
            else
            {
                if (object.ReferenceEquals(((TokenCursor2)left).Items, ((TokenCursor2)right).Items) && ((TokenCursor2)left).Offset == ((TokenCursor2)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref TokenCursor2 left, ref TokenCursor2 right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref TokenCursor2 left, ref TokenCursor2 right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// New cursor at Offset plus count over the same tokens; no range check and no change to
        /// the argument.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static TokenCursor2 Advanced(ref TokenCursor2 cursor, int count)
        {
            TokenCursor2 result;
            TokenCursor2 moved = new TokenCursor2(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        public object GetItems()
        {
            object items = Items;

            return items;
        }

        public int GetOffset()
        {
            int offset = Offset;

            return offset;
        }

        /// <summary>
        /// Only the returned copy advances by one.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static TokenCursor2 Increment(TokenCursor2 cursor)
        {
            cursor.Offset = cursor.Offset + 1;

            TokenCursor2 result = cursor;

            return result;
        }

        /// <summary>
        /// Left offset minus right offset, for example 10 and 4 give 6.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static int Distance(ref TokenCursor2 left, ref TokenCursor2 right)
        {
            int result = left.Offset - right.Offset;

            return result;
        }

        /// <summary>
        /// Ref to the token at Offset, valid only while 0 &lt;= Offset &lt; Items.Length.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Token CurrentRef(ref TokenCursor2 cursor)
        {
            return ref cursor.Items[cursor.Offset];
        }
    }

    /// <summary>
    /// Entry-array version of the same cursor; its array is reached through the public Items field
    /// or the ref accessors.
    /// </summary>
    public struct EntryCursor : ICursor
    {
        public Entry[] Items;
        public int Offset;

        public EntryCursor(Entry[] items)
        {
            Items = items;
            Offset = 0;
        }

        public EntryCursor(Entry[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// Allocates count default entries at index 0, or leaves Items null when the allocation
        /// throws.
        /// </summary>
        public EntryCursor(uint count)
        {
            try
            {
                Items = new Entry[(int)count];
            }
            catch (Exception)
            {
                Items = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Unboxes an EntryCursor, turning null into the default cursor.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static EntryCursor FromValue(ValueType value)
        {
            EntryCursor result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(EntryCursor);
            }
            else
            {
                result = new EntryCursor(((EntryCursor)value).Items, ((EntryCursor)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Element 0 by reference; it throws for a null or empty array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Entry FirstRef(ref EntryCursor cursor)
        {
            return ref cursor.Items[0];
        }

        /// <summary>
        /// Same null handling as the other cursors: a null box equals only a cursor with no array.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((EntryCursor)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((EntryCursor)right).Items, null);
            }
            else
            {
                if (object.ReferenceEquals(((EntryCursor)left).Items, ((EntryCursor)right).Items) && ((EntryCursor)left).Offset == ((EntryCursor)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref EntryCursor left, ref EntryCursor right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref EntryCursor left, ref EntryCursor right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// Shifts by count into a new cursor, leaving the argument untouched; out-of-range results
        /// surface only on dereference.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static EntryCursor Advanced(ref EntryCursor cursor, int count)
        {
            EntryCursor result;
            EntryCursor moved = new EntryCursor(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        public int GetOffset()
        {
            int offset = Offset;

            return offset;
        }

        /// <summary>
        /// The parameter is a copy, so the caller's cursor keeps its offset unless the result is
        /// stored.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static EntryCursor Increment(EntryCursor cursor)
        {
            cursor.Offset = cursor.Offset + 1;

            EntryCursor result = cursor;

            return result;
        }

        /// <summary>
        /// Left offset minus right offset, for example 0 and 3 give -3.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static int Distance(ref EntryCursor left, ref EntryCursor right)
        {
            int result = left.Offset - right.Offset;

            return result;
        }

        /// <summary>
        /// Ref into the shared Entry array at Offset.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Entry CurrentRef(ref EntryCursor cursor)
        {
            return ref cursor.Items[cursor.Offset];
        }
    }

    /// <summary>
    /// Field-array version of the same cursor, matching NodeCursor member for member.
    /// </summary>
    public struct FieldCursor : ICursor
    {
        public Field[] Items;
        public int Offset;

        public FieldCursor(Field[] items)
        {
            Items = items;
            Offset = 0;
        }

        public FieldCursor(Field[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// Allocates count default fields at index 0; Items is null if the cast or the allocation
        /// throws.
        /// </summary>
        public FieldCursor(uint count)
        {
            try
            {
                Items = new Field[(int)count];
            }
            catch (Exception)
            {
                Items = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Null maps to default(FieldCursor); other values are unboxed and copied field by field.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static FieldCursor FromValue(ValueType value)
        {
            FieldCursor result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(FieldCursor);
            }
            else
            {
                result = new FieldCursor(((FieldCursor)value).Items, ((FieldCursor)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Ref to the first field, independent of Offset.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Field FirstRef(ref FieldCursor cursor)
        {
            return ref cursor.Items[0];
        }

        /// <summary>
        /// Two cursors are equal on the same array instance and offset; a null box equals only a
        /// cursor whose Items is null.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((FieldCursor)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((FieldCursor)right).Items, null);
            }
            else
            {
                if (object.ReferenceEquals(((FieldCursor)left).Items, ((FieldCursor)right).Items) && ((FieldCursor)left).Offset == ((FieldCursor)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref FieldCursor left, ref FieldCursor right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref FieldCursor left, ref FieldCursor right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// Same array, Offset plus count, with no bounds check and no change to the source cursor.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static FieldCursor Advanced(ref FieldCursor cursor, int count)
        {
            FieldCursor result;
            FieldCursor moved = new FieldCursor(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        public object GetItems()
        {
            object items = Items;

            return items;
        }

        public int GetOffset()
        {
            int offset = Offset;

            return offset;
        }

        /// <summary>
        /// Returns the incremented copy; the caller's variable is unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static FieldCursor Increment(FieldCursor cursor)
        {
            cursor.Offset = cursor.Offset + 1;

            FieldCursor result = cursor;

            return result;
        }

        /// <summary>
        /// Signed offset difference, for example 8 and 8 give 0.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static int Distance(ref FieldCursor left, ref FieldCursor right)
        {
            int result = left.Offset - right.Offset;

            return result;
        }

        /// <summary>
        /// Ref to Items[Offset], throwing when Offset is out of range.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ref Field CurrentRef(ref FieldCursor cursor)
        {
            return ref cursor.Items[cursor.Offset];
        }
    }

    /// <summary>
    /// Holds a tag object, a rank and an element type. SlotCursor2 keeps its elements as Slot
    /// instances and writes into them through Attach rather than swapping them out.
    /// </summary>
    public class Slot
    {
        public object Tag;
        public uint Rank;
        public Type ElementType;

        /// <summary>
        /// Returns its argument unchanged, null included.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static Slot Same(Slot slot)
        {
            return slot;
        }

        /// <summary>
        /// Passes source, through Same, and this instance to Native.FileNative.CopyFieldValues,
        /// then returns this so calls can be chained. The instance itself stays the same object,
        /// which is what lets the SlotCursor2 setter update an element in place.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public Slot Attach(Slot source)
        {
            Native.FileNative.CopyFieldValues(Same(source), this);

            return this;
        }
    }

    /// <summary>
    /// Cursor over a Slot array that reads and writes elements through an offset-relative indexer
    /// instead of refs; it does not declare ICursor.
    /// </summary>
    public struct SlotCursor2
    {
        public Slot[] Slots;
        public int Offset;

        /// <summary>
        /// Wraps an existing array as is. Its elements are not filled in, so a null element makes
        /// the indexer setter throw NullReferenceException.
        /// </summary>
        public SlotCursor2(Slot[] slots, int offset)
        {
            Slots = slots;
            Offset = offset;
        }

        /// <summary>
        /// Allocates count slots and fills every position with a new Slot, so the setter always has
        /// an object to attach into.
        /// </summary>
        public SlotCursor2(uint count)
        {
            try
            {
                Slots = new Slot[(int)count];

                // This runs only after the array was created with (int)count, so count fits in an
                // int here and each cast index is valid.
                for (uint index = 0u; index < count; index++)
                {
                    Slots[(int)index] = new Slot();
                }
            }
            catch (Exception)
            {
                Slots = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Null becomes the default cursor with no array; any other value must be a boxed
        /// SlotCursor2.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static SlotCursor2 FromValue(ValueType value)
        {
            SlotCursor2 result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(SlotCursor2);
            }
            else
            {
                result = new SlotCursor2(((SlotCursor2)value).Slots, ((SlotCursor2)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// Same equality rules as the ICursor structs: a null box equals only a cursor whose Slots
        /// is null, and otherwise the array instance and the offset must match.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((SlotCursor2)left).Slots, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((SlotCursor2)right).Slots, null);
            }
            else
            {
                if (object.ReferenceEquals(((SlotCursor2)left).Slots, ((SlotCursor2)right).Slots) && ((SlotCursor2)left).Offset == ((SlotCursor2)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// By-reference form: same array instance and same offset.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref SlotCursor2 left, ref SlotCursor2 right)
        {
            return object.ReferenceEquals(left.Slots, right.Slots) && left.Offset == right.Offset;
        }

        /// <summary>
        /// Negation of the boxed comparison.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref SlotCursor2 left, ref SlotCursor2 right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// New cursor over the same slots, shifted by count; nothing is range-checked until the
        /// indexer is used.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static SlotCursor2 Advanced(ref SlotCursor2 cursor, int count)
        {
            SlotCursor2 result;
            SlotCursor2 moved = new SlotCursor2(cursor.Slots, cursor.Offset + count);

            result = moved;

            return result;
        }

        /// <summary>
        /// Indices are relative to Offset: with Offset 2, this[1] reaches Slots[3], and this[-1]
        /// reaches Slots[1].
        /// </summary>
        public Slot this[int index]
        {
            get
            {
                Slot slot = Slots[Offset + index];

                return slot;
            }
            // Assignment does not replace the array element. It calls Attach on the slot already
            // there, so the array keeps the same object and every other holder of that Slot sees
            // the change.
            set
            {
                Slots[Offset + index].Attach(value);
            }
        }
    }

    /// <summary>
    /// Same indexer-based cursor as SlotCursor2, over ExtendedEventBinding elements, whose setter
    /// copies into existing elements.
    /// </summary>
    public struct ItemCursor
    {
        public ExtendedEventBinding[] Items;
        public int Offset;

        /// <summary>
        /// Shares the caller's array at the given offset; elements are not created here.
        /// </summary>
        public ItemCursor(ExtendedEventBinding[] items, int offset)
        {
            Items = items;
            Offset = offset;
        }

        /// <summary>
        /// Fills every position with a new ExtendedEventBinding so the setter has an element to
        /// copy into; a failure anywhere leaves Items null.
        /// </summary>
        public ItemCursor(uint count)
        {
            try
            {
                Items = new ExtendedEventBinding[(int)count];

                for (uint index = 0u; index < count; index++)
                {
                    Items[(int)index] = new ExtendedEventBinding();
                }
            }
            catch (Exception)
            {
                Items = null;
            }

            Offset = 0;
        }

        /// <summary>
        /// Unboxes an ItemCursor, mapping null to the default cursor.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ItemCursor FromValue(ValueType value)
        {
            ItemCursor result;

            if (object.ReferenceEquals(value, null))
            {
                result = default(ItemCursor);
            }
            else
            {
                result = new ItemCursor(((ItemCursor)value).Items, ((ItemCursor)value).Offset);
            }

            return result;
        }

        /// <summary>
        /// A null box equals only a cursor with no array; otherwise the array instance and the
        /// offset must both match.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ValueType left, ValueType right)
        {
            bool result;

            if (object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null))
            {
                result = true;
            }
            else if (object.ReferenceEquals(right, null))
            {
                result = object.ReferenceEquals(((ItemCursor)left).Items, null);
            }
            else if (object.ReferenceEquals(left, null))
            {
                result = object.ReferenceEquals(((ItemCursor)right).Items, null);
            }
            else
            {
                if (object.ReferenceEquals(((ItemCursor)left).Items, ((ItemCursor)right).Items) && ((ItemCursor)left).Offset == ((ItemCursor)right).Offset)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreEqual(ref ItemCursor left, ref ItemCursor right)
        {
            return object.ReferenceEquals(left.Items, right.Items) && left.Offset == right.Offset;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ValueType left, ValueType right)
        {
            bool result = !AreEqual(left, right);

            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AreNotEqual(ref ItemCursor left, ref ItemCursor right)
        {
            bool result = !AreEqual(ref left, ref right);

            return result;
        }

        /// <summary>
        /// Returns a cursor count positions away over the same items, leaving the argument
        /// unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static ItemCursor Advanced(ref ItemCursor cursor, int count)
        {
            ItemCursor result;
            ItemCursor moved = new ItemCursor(cursor.Items, cursor.Offset + count);

            result = moved;

            return result;
        }

        /// <summary>
        /// Offset-relative like SlotCursor2: with Offset 4, index 2 addresses Items[6].
        /// </summary>
        public ExtendedEventBinding this[int index]
        {
            get
            {
                ExtendedEventBinding item = Items[Offset + index];

                return item;
            }
            // Copies value into the existing element via CopyFrom instead of storing the value
            // object itself.
            set
            {
                Items[Offset + index].CopyFrom(value);
            }
        }
    }
}
