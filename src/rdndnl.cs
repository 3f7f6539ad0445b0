/*
 * Exposes strings, StringBuilders and ushort arrays as byte-addressed buffers, adds pointer and
 * cursor types that step through such buffers, and supplies Windows Forms helpers for building and
 * checking dialogs. Each buffer view stores two bytes per 16-bit unit. An even byte offset reads
 * or writes whole units, while an odd offset splits the value across units, with single-byte
 * read-modify-write at the ends. The pointer structs pair a buffer with a byte offset and a stride
 * counted in 4-byte steps, and move by Stride * 4 bytes per element. On the UI side,
 * ControlFactory scales layout units into pixels and looks up control captions through
 * ResourceStrings, which reads from NvlRes' lazily created ResourceManager.
 */
using System;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;

using DWORD = System.UInt32;
using DWORD_PTR = System.UIntPtr;

namespace Buffers
{
    /// <summary>
    /// バイト配列の実装
    /// </summary>
    public class StringBuilderMemory : WritableBuffer
    {
        /// <summary>
        /// Char storage for the view: each char carries two bytes, so the addressable byte range is
        /// 0 to 2 * Builder.Length - 1. Writes go straight into this StringBuilder, so whoever
        /// holds the same instance sees them.
        /// </summary>
        public StringBuilder Builder;

        public StringBuilderMemory(StringBuilder builder)
        {
            // The caller's StringBuilder is kept as is; no length is fixed here, so growing or
            // shrinking the builder later changes which byte offsets are valid.
            Builder = builder;
        }

        /// <summary>
        /// Byte index i maps to char i / 2, the even byte taken by LowByte16 and the odd byte by HighByte16.
        /// Example: i = 5 reads the byte from HighByte16 of Builder[2]. An index past twice the builder's
        /// length makes the indexer throw.
        /// </summary>
        public override byte ReadByte(Int32 i)
        {
            byte b;
            if (i % 2 == 0)
            {
                b = Native.FileNative.LowByte16(Builder[i / 2]);
            }
            else
            {
                b = Native.FileNative.HighByte16(Builder[i / 2]);
            }
            return b;
        }

        /// <summary>
        /// Only one byte of a char can change, so the other byte of the same char is read first and
        /// the pair is rebuilt. Example: i = 4 keeps the high byte from ReadByte(5) and puts b in
        /// the low byte of Builder[2]. Both indices fall in the same char, so the bound check is
        /// the indexer's on i / 2.
        /// </summary>
        public override void WriteByte(Int32 i, byte b)
        {
            byte hi, lo;
            if (i % 2 == 0)
            {
                hi = ReadByte(i + 1);
                lo = b;
            }
            else
            {
                hi = b;
                lo = ReadByte(i - 1);
            }
            // MakeUInt16(lo, hi) puts back the pair in the same order that LowByte16 and HighByte16 take it apart.
            Builder[i / 2] = (char)Native.FileNative.MakeUInt16(lo, hi);
        }

        /// <summary>
        /// An even offset is a single char read whole. An odd offset spans two chars: i = 3 joins
        /// the high byte of Builder[1] (byte 3) as the low half with the low byte of Builder[2]
        /// (byte 4) as the high half.
        /// </summary>
        public override UInt16 ReadUInt16(Int32 i)
        {
            UInt16 w;
            if (i % 2 == 0)
            {
                w = (UInt16)Builder[i / 2];
            }
            else
            {
                byte b0 = ReadByte(i);
                byte b1 = ReadByte(i + 1);
                w = Native.FileNative.MakeUInt16(b0, b1);
            }
            return w;
        }

        /// <summary>
        /// At an odd offset the value straddles two chars, so it is written as two byte writes.
        /// Each write preserves the untouched byte of its own char: the low byte goes to i and the
        /// high byte to i + 1.
        /// </summary>
        public override void WriteUInt16(Int32 i, UInt16 w)
        {
            if (i % 2 == 0)
            {
                Builder[i / 2] = (char)w;
            }
            else
            {
                byte hi = Native.FileNative.HighByte16(w);
                byte lo = Native.FileNative.LowByte16(w);
                WriteByte(i, lo);
                WriteByte(i + 1, hi);
            }
        }

        /// <summary>
        /// An even offset joins two whole chars, the first as the low half. An odd offset takes
        /// byte i, the whole char at (i + 1) / 2 and byte i + 3. Example: i = 3 reads the high byte
        /// of Builder[1], all of Builder[2] and the low byte of Builder[3].
        /// </summary>
        public override UInt32 ReadUInt32(Int32 i)
        {
            UInt32 dw;
            if (i % 2 == 0)
            {
                dw = Native.FileNative.MakeUInt32((UInt16)Builder[i / 2], (UInt16)Builder[i / 2 + 1]);
            }
            else
            {
                dw = Native.FileNative.MakeUInt32From3(ReadByte(i), (UInt16)Builder[(i + 1) / 2], ReadByte(i + 3));
            }
            return dw;
        }

        /// <summary>
        /// The odd case mirrors ReadUInt32: the outer two bytes go through WriteByte, which keeps
        /// their neighbours, and the middle 16 bits replace one whole char. Example: i = 1 touches
        /// the high byte of Builder[0], all of Builder[1] and the low byte of Builder[2].
        /// </summary>
        public override void WriteUInt32(Int32 i, UInt32 dw)
        {
            if (i % 2 == 0)
            {
                Builder[i / 2] = (char)Native.FileNative.Low16Of32(dw);
                Builder[i / 2 + 1] = (char)Native.FileNative.High16Of32(dw);
            }
            else
            {
                WriteByte(i, Native.FileNative.Byte0Of32(dw));
                Builder[(i + 1) / 2] = (char)Native.FileNative.Middle16Of32(dw);
                WriteByte(i + 3, Native.FileNative.Byte3Of32(dw));
            }
        }

        /// <summary>
        /// Even offsets read four consecutive chars from i / 2. Odd offsets read byte i, three
        /// whole chars starting at (i + 1) / 2 and byte i + 7. Example: i = 1 uses the high byte of
        /// char 0, chars 1 to 3 and the low byte of char 4.
        /// </summary>
        public override UInt64 ReadUInt64(Int32 i)
        {
            Int32 j;
            UInt64 qw;
            if (i % 2 == 0)
            {
                j = i / 2;
                qw = Native.FileNative.MakeUInt64((UInt16)Builder[j], (UInt16)Builder[j + 1], (UInt16)Builder[j + 2], (UInt16)Builder[j + 3]);
            }
            else
            {
                j = (i + 1) / 2;
                qw = Native.FileNative.MakeUInt64From5(ReadByte(i), (UInt16)Builder[j], (UInt16)Builder[j + 1], (UInt16)Builder[j + 2], ReadByte(i + 7));
            }
            return qw;
        }

        /// <summary>
        /// Same layout as ReadUInt64, so a value written at any offset reads back unchanged from
        /// that offset. In the odd case only the first and last bytes need read-modify-write; the
        /// three middle chars are overwritten whole.
        /// </summary>
        public override void WriteUInt64(Int32 i, UInt64 qw)
        {
            if (i % 2 == 0)
            {
                Int32 j = i / 2;
                Builder[j] = (char)Native.FileNative.Bits0Of64(qw);
                Builder[j + 1] = (char)Native.FileNative.Bits16Of64(qw);
                Builder[j + 2] = (char)Native.FileNative.Bits32Of64(qw);
                Builder[j + 3] = (char)Native.FileNative.Bits48Of64(qw);
            }
            else
            {
                Int32 j = (i + 1) / 2;
                WriteByte(i, Native.FileNative.Byte0Of64(qw));
                Builder[j] = (char)Native.FileNative.Bits8Of64(qw);
                Builder[j + 1] = (char)Native.FileNative.Bits24Of64(qw);
                Builder[j + 2] = (char)Native.FileNative.Bits40Of64(qw);
                WriteByte(i + 7, Native.FileNative.Byte7Of64(qw));
            }
        }
    }

    /// <summary>
    /// 読み取り専用バイト配列の実装
    /// </summary>
    public class StringMemory : ReadableBuffer
    {
        /// <summary>
        /// Read-only counterpart of StringBuilderMemory, with the same two bytes per char; the byte
        /// range is 0 to 2 * Text.Length - 1.
        /// </summary>
        public string Text;

        public StringMemory(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Same mapping as StringBuilderMemory.ReadByte, so the read-only and writable views agree
        /// byte for byte.
        /// </summary>
        public override byte ReadByte(Int32 i)
        {
            byte b;
            if (i % 2 == 0)
            {
                b = Native.FileNative.LowByte16(Text[i / 2]);
            }
            else
            {
                b = Native.FileNative.HighByte16(Text[i / 2]);
            }
            return b;
        }

        /// <summary>
        /// An odd offset straddles two chars and is joined with MakeUInt16 in the same byte order as the
        /// writable views.
        /// </summary>
        public override UInt16 ReadUInt16(Int32 i)
        {
            UInt16 w;
            if (i % 2 == 0)
            {
                w = (UInt16)Text[i / 2];
            }
            else
            {
                byte b0 = ReadByte(i);
                byte b1 = ReadByte(i + 1);
                w = Native.FileNative.MakeUInt16(b0, b1);
            }
            return w;
        }

        /// <summary>
        /// Even offsets join two chars, low half first. Odd offsets take byte i, the char at (i +
        /// 1) / 2 and byte i + 3, matching the writable views.
        /// </summary>
        public override UInt32 ReadUInt32(Int32 i)
        {
            UInt32 dw;
            if (i % 2 == 0)
            {
                dw = Native.FileNative.MakeUInt32((UInt16)Text[i / 2], (UInt16)Text[i / 2 + 1]);
            }
            else
            {
                dw = Native.FileNative.MakeUInt32From3(ReadByte(i), (UInt16)Text[(i + 1) / 2], ReadByte(i + 3));
            }
            return dw;
        }

        /// <summary>
        /// Follows the same split as StringBuilderMemory.ReadUInt64: four whole chars for an even
        /// offset, or one byte, three chars and one byte for an odd offset.
        /// </summary>
        public override UInt64 ReadUInt64(Int32 i)
        {
            Int32 j;
            UInt64 qw;
            if (i % 2 == 0)
            {
                j = i / 2;
                qw = Native.FileNative.MakeUInt64((UInt16)Text[j], (UInt16)Text[j + 1], (UInt16)Text[j + 2], (UInt16)Text[j + 3]);
            }
            else
            {
                j = (i + 1) / 2;
                qw = Native.FileNative.MakeUInt64From5(ReadByte(i), (UInt16)Text[j], (UInt16)Text[j + 1], (UInt16)Text[j + 2], ReadByte(i + 7));
            }
            return qw;
        }
    }

    // ------- 共通部品

    internal class ValidatedForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// All forms share ControlFactory's static unit sizes, so changing DialogUnitWidth rescales
        /// every later layout.
        /// </summary>
        protected static Int32 ScaleX(Int32 i)
        {
            return ControlFactory.ToPixelX(i);
        }

        protected static Int32 ScaleY(Int32 i)
        {
            return ControlFactory.ToPixelY(i);
        }

        /// <summary>
        /// Checks the text box against the inclusive range [dwL, dwH]. Empty text, non-digit text,
        /// a minus sign and anything above UInt32.MaxValue all make Parse throw and end here with
        /// false. Example: "300" with range 1..255 parses, fails the range check and returns false.
        /// </summary>
        protected static bool TryReadUIntInRange(System.Windows.Forms.TextBox textBox, ref DWORD value, DWORD dwL, DWORD dwH)
        {
            bool Result = true;

            // UInt32 に変換できるか？
            try
            {
                // value is written only when parsing succeeds, so a failed parse leaves the caller's
                // value as it was.
                value = UInt32.Parse(textBox.Text);
            }
            catch (System.Exception e)
            {
                // The exception itself is dropped; callers only learn that the input was rejected.
                Result = false;
            }

            // そして、[dwL, dwH]に収まるか？
            if (Result)
            {
                // A value that parses but falls outside the range still overwrites value before false
                // is returned.
                if (value<dwL || value > dwH)
                {
                    Result = false;
                }
            }

            // もしエラーなら、ユーザに再入力を促す
            if (!Result)
            {
                // On failure the box takes focus and its whole text is selected, so the next
                // keystrokes replace the rejected input.
                textBox.Focus();
                textBox.SelectAll();
            }
            return Result;
        }
    }

    /// <summary>
    /// Text box that keeps only ASCII digits 0-9, so a sign, a decimal point or spaces never stay
    /// in it.
    /// </summary>
    internal class DigitsTextBox : System.Windows.Forms.TextBox
    {
        public DigitsTextBox()
        {
            // If attaching the handler throws, the finally block disposes the half-built control
            // before the exception leaves the constructor.
            bool constructed = false;
            try
            {
                this.TextChanged += new System.EventHandler(this.OnDigitsTextChanged);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Removes every run of non-digits. Example: "12a3-4" becomes "1234". Assigning Text raises
        /// TextChanged again, but that second pass finds nothing to remove, and the inequality
        /// check stops it from assigning again, so it does not recurse forever.
        /// </summary>
        private void OnDigitsTextChanged(object sender, System.EventArgs e)
        {
            // 数値以外が入力されたら消去する
            string newval;
            string inval = ((System.Windows.Forms.TextBox)this).Text;
            System.Text.RegularExpressions.Regex regStr = new System.Text.RegularExpressions.Regex("[^0-9]+");
            newval = regStr.Replace(inval, "");
            if (inval!=newval)
            {
                ((System.Windows.Forms.TextBox)this).Text = newval;
            }
        }
    }

    internal class ResourceStrings
    {
        /// <summary>
        /// Static initializers run once, when ResourceStrings is first used. The manager and
        /// culture are read from NvlRes at that moment.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceManager = NvlRes.ResourceManager;
        /// <summary>
        /// Captured once, so a later assignment to NvlRes.Culture is not seen here. While it is
        /// null, ResourceManager looks strings up in the current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture = NvlRes.Culture;

        /// <summary>
        /// Returns the string for key, or null. A missing key already gives null from
        /// ResourceManager, and any exception, including the ArgumentNullException thrown for a
        /// null key, is also turned into null.
        /// </summary>
        public static string GetString(string key)
        {
            string s;
            try
            {
                s = resourceManager.GetString(key, resourceCulture);
            }
            catch (Exception e)
            {
                s = null;
            }
            return s;
        }

        public static Icon GetIcon(string key)
        {
            // The as-cast yields null when the key is missing or holds a different type. Unlike
            // GetString, exceptions from GetObject are not caught here.
            return resourceManager.GetObject(key, resourceCulture) as Icon;
        }

        public static Bitmap GetBitmap(string key)
        {
            // Null when the resource is absent or not a Bitmap. Exceptions from the resource
            // lookup propagate to the caller.
            Bitmap bmp = resourceManager.GetObject(key, resourceCulture) as Bitmap;
            return bmp;
        }
    }

    /// <summary>
    /// Resource accessor class: it owns one ResourceManager for the "ndnl.NvlRes" resources of this
    /// assembly and an optional culture override.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class NvlRes
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal NvlRes()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Created lazily on the first access and reused afterwards; no lock guards this
                // check.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ndnl.NvlRes", typeof(NvlRes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // Stays null until assigned; null means lookups use the current UI culture.
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }

    /// <summary>
    /// Builds controls from coordinates given in layout units; ToPixelX and ToPixelY turn those
    /// units into pixels. Text parameters are resource keys, not display text.
    /// </summary>
    internal class ControlFactory
    {
        /// <summary>
        /// Public and mutable: a new value affects every control created afterwards, not controls
        /// that already exist.
        /// </summary>
        public static Int32 DialogUnitHeight = 12;      // ボタンサイズ調整用
        public static Int32 DialogUnitWidth = 11;      // 文字幅調整用

        // サイズを調整する
        public static Int32 ToPixelX(int i)
        {
            // Example: x = 10 gives 110 pixels with the default width unit of 11.
            return i * DialogUnitWidth;
        }

        public static Int32 ToPixelY(int i)
        {
            // Example: y = 2 gives 24 pixels with the default height unit of 12.
            return i * DialogUnitHeight;
        }

        // 各種部品を作る共通関数
        public static System.Windows.Forms.Label CreateLabel(int x, int y, int w, int h, string text, int t)
        {
            System.Windows.Forms.Label l = new System.Windows.Forms.Label();
            l.Location = new Point(ToPixelX(x), ToPixelY(y));
            l.Size = new Size(ToPixelX(w), ToPixelY(h));
            if (text != null)
            {
                l.Text = ResourceStrings.GetString(text);
            }
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.TabIndex = t;
            return l;
        }

        public static System.Windows.Forms.Button CreateButton(int x, int y, int w, int h, string text, int t)
        {
            System.Windows.Forms.Button button = new Button();
            button.Location = new Point(ToPixelX(x), ToPixelY(y));
            button.Size = new Size(ToPixelX(w), ToPixelY(h));
            // The key is looked up even when it is null; ResourceStrings.GetString then returns
            // null instead of throwing.
            button.Text = ResourceStrings.GetString(text);
            button.TabStop = true;
            button.TabIndex = t;
            return button;
        }

        public static System.Windows.Forms.TextBox CreateTextBox(int x, int y, int w, int h, int t)
        {
            System.Windows.Forms.TextBox tb = new System.Windows.Forms.TextBox();
            tb.Location = new Point(ToPixelX(x), ToPixelY(y));
            tb.Size = new Size(ToPixelX(w), ToPixelY(h));
            tb.TabIndex = t;
            return tb;
        }

        public static DigitsTextBox CreateDigitsTextBox(int x, int y, int w, int h, int t)
        {
            DigitsTextBox textBox = new DigitsTextBox();
            textBox.Location = new Point(ToPixelX(x), ToPixelY(y));
            textBox.Size = new Size(ToPixelX(w), ToPixelY(h));
            textBox.TabIndex = t;
            return textBox;
        }

        public static FileDropTextBox CreateFileDropTextBox(int x, int y, int w, int h, int t)
        {
            FileDropTextBox textBox = new FileDropTextBox();
            textBox.Location = new Point(ToPixelX(x), ToPixelY(y));
            textBox.Size = new Size(ToPixelX(w), ToPixelY(h));
            textBox.TabIndex = t;
            return textBox;
        }

        public static System.Windows.Forms.RadioButton CreateRadioButton(int x, int y, int w, int h, string text, int t)
        {
            System.Windows.Forms.RadioButton rb = new RadioButton();
            rb.Location = new Point(ToPixelX(x), ToPixelY(y));
            rb.Size = new Size(ToPixelX(w), ToPixelY(h));
            if (text != null)
            {
                rb.Text = ResourceStrings.GetString(text);
            }
            rb.TabStop = true;
            rb.TabIndex = t;
            return rb;
        }

        public static ComboBox CreateComboBox(int x, int y, int w, int h, int t)
        {
            ComboBox cb = new ComboBox();
            cb.Location = new Point(ToPixelX(x), ToPixelY(y));
            cb.Size = new Size(ToPixelX(w), ToPixelY(h));
            // DropDownList lets the user pick only from Items, with no typed text, so callers must
            // fill Items before the box is useful.
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.TabIndex = t;
            return cb;
        }

        public static CheckBox CreateCheckBox(int x, int y, int w, int h, string text, int t)
        {
            CheckBox cb = new CheckBox();
            cb.Location = new Point(ToPixelX(x), ToPixelY(y));
            cb.Size = new Size(ToPixelX(w), ToPixelY(h));
            // As with CreateButton, a null key reaches GetString and yields null text.
            cb.Text = ResourceStrings.GetString(text);
            cb.TabIndex = t;
            return cb;
        }

        public static ProgressBar CreateProgressBar(int x, int y, int w, int h, int t)
        {
            ProgressBar pb = new ProgressBar();
            pb.Location = new Point(ToPixelX(x), ToPixelY(y));
            pb.Size = new Size(ToPixelX(w), ToPixelY(h));
            pb.TabIndex = t;
            return pb;
        }

        // そのほか

        public static Label CreateBorderLabel(int x, int y, int w)
        {
            Label border = new Label();
            border.Location = new Point(x, y);
            border.Size = new Size(w, 2);
            border.BorderStyle=BorderStyle.Fixed3D;
            return border;
        }
    }

    /// <summary>
    /// Typed view over a 12-byte record reached through Handle: a byte at offset 0, a byte at
    /// offset 1, a span from offset 2 and a 32-bit cursor from offset 4. Each property works out
    /// its field's location from Handle on every access.
    /// </summary>
    public class DataCursor
    {
        public BufferSpan Handle;

        /// <summary>
        /// Takes source's Handle. Unlike CopyFrom, no bytes are moved.
        /// </summary>
        public DataCursor(DataCursor source)
        {
            Handle = source.Handle;
        }

        public DataCursor(BufferSpan span)
        {
            Handle = span;
        }

        public DataCursor()
        {
            // Gives the cursor its own zero-filled backing array of ByteSize() bytes, starting at
            // offset 0.
            Handle = new BufferSpan(new ByteArrayBuffer(new byte[ByteSize()]), 0);
        }

        public byte FirstByte
        {
            get
            {
                byte b;
                // The field is located with Advance(ref Handle, n) for its byte n; here n = 0.
                BufferSpan span = BufferSpan.Advance(ref Handle, 0);
                b = BufferSpan.ToCursor(ref span).ReadByte();
                return b;
            }

            set
            {
                BufferSpan span = BufferSpan.Advance(ref Handle, 0);
                BufferSpan.ToCursor(ref span).WriteByte((byte)value);
            }
        }

        public byte SecondByte
        {
            get
            {
                byte b;
                BufferSpan span = BufferSpan.Advance(ref Handle, 1);
                b = BufferSpan.ToCursor(ref span).ReadByte();
                return b;
            }

            set
            {
                BufferSpan span = BufferSpan.Advance(ref Handle, 1);
                BufferSpan.ToCursor(ref span).WriteByte((byte)value);
            }
        }

        public BufferSpan Cursor
        {
            get
            {
                // A span starting at byte 2 of the record, returned for the caller to read or
                // write.
                return BufferSpan.Advance(ref Handle, 2);
            }
        }

        public UInt32Cursor Block
        {
            get
            {
                UInt32Cursor q;
                // The 32-bit block starts at byte 4 of the record.
                BufferSpan span = BufferSpan.Advance(ref Handle, 4);
                q = UInt32Cursor.FromCursor(ref span);
                return q;
            }
        }

        [SpecialName]
        public static DataCursor UnaryPlus(DataCursor cursor)
        {
            // Unary plus returns the same object; it does not copy.
            return cursor;
        }

        [SpecialName]
        public static BufferPosition ToBufferPosition(DataCursor cursor)
        {
            BufferPosition position = BufferSpan.ToPosition(ref cursor.Handle);
            return position;
        }

        [SpecialName]
        public static BufferSpan ToBufferSpan(DataCursor cursor)
        {
            BufferSpan span = cursor.Handle;
            return span;
        }

        /// <summary>
        /// Copies ByteSize() bytes from source's buffer into this one and returns this object, so copies
        /// can be chained.
        /// </summary>
        [SpecialName]
        public DataCursor CopyFrom(DataCursor source)
        {
            BufferPosition position = BufferSpan.ToPosition(ref source.Handle);
            BufferSpan.Copy(ref position, ref Handle, (int)ByteSize());
            return this;
        }

        /// <summary>
        /// Single source for the record size, used both when allocating in the default constructor
        /// and when copying in CopyFrom.
        /// </summary>
        public static UInt32 ByteSize()
        {
            return 12;
        }
    }

    public class UShortArrayMemory : WritableBuffer, IArrayProvider
    {
        /// <summary>
        /// Backing words, two bytes each; byte offsets run from 0 to 2 * values.Length - 1. The
        /// array is used in place, so the caller sees every write.
        /// </summary>
        private ushort[] values;

        public UShortArrayMemory(ushort[] values)
        {
            this.values = values;
        }

        /// <summary>
        /// Word i / 2 gives its bytes to the even index from LowByte16 and the odd index from HighByte16.
        /// </summary>
        public override byte ReadByte(Int32 i)
        {
            byte b;
            if (i % 2 == 0)
            {
                b = Native.FileNative.LowByte16(values[i / 2]);
            }
            else
            {
                b = Native.FileNative.HighByte16(values[i / 2]);
            }
            return b;
        }

        /// <summary>
        /// Read-modify-write of one word, as in StringBuilderMemory.WriteByte. Example: i = 7 keeps
        /// the low byte from ReadByte(6) and replaces the high byte of values[3].
        /// </summary>
        public override void WriteByte(Int32 i, byte b)
        {
            byte hi, lo;
            if (i % 2 == 0)
            {
                hi = ReadByte(i + 1);
                lo = b;
            }
            else
            {
                hi = b;
                lo = ReadByte(i - 1);
            }
            values[i / 2] = Native.FileNative.MakeUInt16(lo, hi);
        }

        /// <summary>
        /// Even offsets return one word whole. Odd offsets join the high byte of word i / 2 with
        /// the low byte of the next word.
        /// </summary>
        public override UInt16 ReadUInt16(Int32 i)
        {
            UInt16 w;
            if (i % 2 == 0)
            {
                w = values[i / 2];
            }
            else
            {
                byte b0 = ReadByte(i);
                byte b1 = ReadByte(i + 1);
                w = Native.FileNative.MakeUInt16(b0, b1);
            }
            return w;
        }

        public override void WriteUInt16(Int32 i, UInt16 w)
        {
            if (i % 2 == 0)
            {
                values[i / 2] = w;
            }
            else
            {
                byte hi = Native.FileNative.HighByte16(w);
                byte lo = Native.FileNative.LowByte16(w);
                WriteByte(i, lo);
                WriteByte(i + 1, hi);
            }
        }

        /// <summary>
        /// Same word and byte split as the StringBuilder view. Example: i = 5 uses the high byte of
        /// values[2], all of values[3] and the low byte of values[4].
        /// </summary>
        public override UInt32 ReadUInt32(Int32 i)
        {
            UInt32 dw;
            if (i % 2 == 0)
            {
                dw = Native.FileNative.MakeUInt32(values[i / 2], values[i / 2 + 1]);
            }
            else
            {
                dw = Native.FileNative.MakeUInt32From3(ReadByte(i), values[(i + 1) / 2], ReadByte(i + 3));
            }
            return dw;
        }

        /// <summary>
        /// The odd case writes the two outer bytes through WriteByte so their neighbours survive,
        /// and replaces the middle word whole.
        /// </summary>
        public override void WriteUInt32(Int32 i, UInt32 dw)
        {
            if (i % 2 == 0)
            {
                values[i / 2] = Native.FileNative.Low16Of32(dw);
                values[i / 2 + 1] = Native.FileNative.High16Of32(dw);
            }
            else
            {
                WriteByte(i, Native.FileNative.Byte0Of32(dw));
                values[(i + 1) / 2] = Native.FileNative.Middle16Of32(dw);
                WriteByte(i + 3, Native.FileNative.Byte3Of32(dw));
            }
        }

        /// <summary>
        /// Even offsets read four words from i / 2. Odd offsets read byte i, three words from (i +
        /// 1) / 2 and byte i + 7.
        /// </summary>
        public override UInt64 ReadUInt64(Int32 i)
        {
            Int32 j;
            UInt64 qw;
            if (i % 2 == 0)
            {
                j = i / 2;
                qw = Native.FileNative.MakeUInt64(values[j], values[j + 1], values[j + 2], values[j + 3]);
            }
            else
            {
                j = (i + 1) / 2;
                qw = Native.FileNative.MakeUInt64From5(ReadByte(i), values[j], values[j + 1], values[j + 2], ReadByte(i + 7));
            }
            return qw;
        }

        /// <summary>
        /// Mirrors ReadUInt64, so a value written at any offset reads back unchanged from the same
        /// offset.
        /// </summary>
        public override void WriteUInt64(Int32 i, UInt64 qw)
        {
            if (i % 2 == 0)
            {
                Int32 j = i / 2;
                values[j] = Native.FileNative.Bits0Of64(qw);
                values[j + 1] = Native.FileNative.Bits16Of64(qw);
                values[j + 2] = Native.FileNative.Bits32Of64(qw);
                values[j + 3] = Native.FileNative.Bits48Of64(qw);
            }
            else
            {
                Int32 j = (i + 1) / 2;
                WriteByte(i, Native.FileNative.Byte0Of64(qw));
                values[j] = Native.FileNative.Bits8Of64(qw);
                values[j + 1] = Native.FileNative.Bits24Of64(qw);
                values[j + 2] = Native.FileNative.Bits40Of64(qw);
                WriteByte(i + 7, Native.FileNative.Byte7Of64(qw));
            }
        }

        /// <summary>
        /// When both buffers expose arrays, Buffer.BlockCopy works in bytes of the arrays as they
        /// lie in memory. This may not match the LowByte16/HighByte16 order used by ReadByte. count is the byte
        /// count.
        /// </summary>
        public override void CopyBytes(Int32 i, ReadableBuffer source, Int32 sourceIndex, Int32 count)
        {
            // A source that cannot hand out its array falls back to the base class copy.
            IArrayProvider provider = source as IArrayProvider;
            if (provider == null)
            {
                base.CopyBytes(i, source, sourceIndex, count);
            }
            else
            {
                // sourceIndex, i and count are byte offsets and a byte length for BlockCopy. It
                // throws if either array is not a primitive array or a range runs past an array's
                // end.
                System.Buffer.BlockCopy(provider.AsArray(), sourceIndex, values, i, count);
            }
        }

        public virtual System.Array AsArray()
        {
            // Returns the live backing array, so BlockCopy in CopyBytes reads from and writes into
            // the buffer itself.
            return values;
        }
    }

    /// <summary>
    /// Pointer into a read-only buffer: Offset is in bytes and Stride counts 4-byte units per
    /// element. Element i sits at Offset + Stride * 4 * i. Example: Offset 8, Stride 3, i = 2 gives
    /// byte 32.
    /// </summary>
    public struct MemoryPointer
    {
        public ReadableBuffer Storage;
        public Int32 Offset;
        public Int32 Stride;

        public MemoryPointer(ReadableBuffer storage, int offset, int stride)
        {
            Storage = storage;
            Offset = offset;
            Stride = stride;
        }

        public MemoryPointer(int arg) : this()
        {
            // The null form: no Storage and offset 0, with only the stride set.
            Stride = arg;
        }

        [SpecialName]
        public static MemoryPointer ConvertFromValue(ValueType vt)
        {
            // A null box becomes a null pointer with stride 0. Any boxed value that is not a
            // MemoryPointer makes the unboxing casts throw InvalidCastException.
            if (object.ReferenceEquals(vt, null))
            {
                return new MemoryPointer(0);
            }
            else
            {
                return new MemoryPointer(((MemoryPointer)vt).Storage, ((MemoryPointer)vt).Offset, ((MemoryPointer)vt).Stride);
            }
        }

        /// <summary>
        /// A null box counts as equal to a pointer whose Storage is null. Otherwise two pointers
        /// are equal when they share the same Storage object and the same Offset. Stride is never
        /// compared.
        /// </summary>
        [SpecialName]
        public static Boolean IsEqual(ValueType x, ValueType y)
        {
            bool z;
            if (object.ReferenceEquals(x, null))
            {
                if (object.ReferenceEquals(y, null))
                {
                    z = true;
                }
                else
                {
                    if (object.ReferenceEquals(((MemoryPointer)y).Storage, null))
                    {
                        z = true;
                    }
                    else
                    {
                        z = false;
                    }
                }
            }
            else
            {
                if (object.ReferenceEquals(y, null))
                {
                    if (object.ReferenceEquals(((MemoryPointer)x).Storage, null))
                    {
                        z = true;
                    }
                    else
                    {
                        z = false;
                    }
                }
                else
                {
                    if (object.ReferenceEquals(((MemoryPointer)x).Storage, ((MemoryPointer)y).Storage) && ((MemoryPointer)x).Offset == ((MemoryPointer)y).Offset)
                    {
                        z = true;
                    }
                    else
                    {
                        z = false;
                    }
                }
            }
            return z;
        }

        [SpecialName]
        public static Boolean IsEqualByRef(ref MemoryPointer x, ref MemoryPointer y)
        {
            bool z;
            // Storage is compared by reference, not by content, and Stride is ignored, as in
            // IsEqual.
            if (object.ReferenceEquals(x.Storage, y.Storage) && x.Offset == y.Offset)
            {
                z = true;
            }
            else
            {
                z = false;
            }
            return z;
        }

        [SpecialName]
        public static Boolean IsNotEqual(ValueType x, ValueType y)
        {
            bool z;
            if (IsEqual(x,y))
            {
                z = false;
            }
            else
            {
                z = true;
            }
            return z;
        }

        [SpecialName]
        public static Boolean IsNotEqualByRef(ref MemoryPointer x, ref MemoryPointer y)
        {
            bool z;
            if (IsEqualByRef(ref x, ref y))
            {
                z = false;
            }
            else
            {
                z = true;
            }
            return z;
        }

        [IndexerName("Element")]
        public RawUInt32Cursor this[int i]
        {
            get
            {
                // Returns a cursor rather than a value, at Offset + Stride * 4 * i bytes. A
                // negative i reaches back before Offset.
                return new RawUInt32Cursor(Storage, Offset + Stride * 4 * i);
            }
        }

        [SpecialName]
        public static MemoryPointer Advance(ref MemoryPointer pointer, int i)
        {
            // Keeps Storage and Stride, and moves Offset by i whole elements.
            return new MemoryPointer(pointer.Storage, pointer.Offset + pointer.Stride * 4 * i, pointer.Stride);
        }

        [SpecialName]
        public static Int32 Distance(ref MemoryPointer x, ref MemoryPointer y)
        {
            // Counts elements between two pointers using x's stride, with integer division that
            // truncates toward zero. Example: offsets 40 and 16 with Stride 2 give 24 / 8 = 3. A
            // zero stride throws DivideByZeroException.
            return (x.Offset - y.Offset) / (x.Stride * 4);
        }

        [SpecialName]
        public static BufferPosition ToPosition(ref MemoryPointer pointer)
        {
            // The result carries only Storage and Offset; Stride is dropped.
            return new BufferPosition(pointer.Storage, pointer.Offset);
        }
    }

    /// <summary>
    /// Writable twin of MemoryPointer, with the same offset, stride and equality rules, whose
    /// elements are UInt32Cursor values.
    /// </summary>
    public struct BytePointer
    {
        public WritableBuffer Memory;
        public Int32 Offset;
        public Int32 Stride;

        public BytePointer(ref BufferSpan span, uint stride) : this()
        {
            // The unsigned stride is cast to int. Memory and Offset are taken from the span only
            // when BufferSpan.AreNotEqual reports it differs from null; otherwise they stay null
            // and 0.
            Stride = (int)stride;
            if (BufferSpan.AreNotEqual(span, null))
            {
                Memory = span.Buffer;
                Offset = span.Offset;
            }
        }

        public BytePointer(WritableBuffer memory, int offset, int stride)
        {
            Memory = memory;
            Offset = offset;
            Stride = stride;
        }

        public BytePointer(int stride) : this()
        {
            Stride = stride;
        }

        [SpecialName]
        public static BytePointer FromPointer(ref MemoryPointer pointer)
        {
            // The as-cast gives a null Memory when the storage is not a WritableBuffer, so such a
            // pointer compares equal to null.
            return new BytePointer(pointer.Storage as WritableBuffer, pointer.Offset, pointer.Stride);
        }

        [SpecialName]
        public static BytePointer ConvertFromValue(ValueType vt)
        {
            if (object.ReferenceEquals(vt, null))
            {
                // A null box becomes a pointer with no Memory and stride 0.
                return new BytePointer(0);
            }
            else
            {
                return new BytePointer(((BytePointer)vt).Memory, ((BytePointer)vt).Offset, ((BytePointer)vt).Stride);
            }
        }

        [SpecialName]
        public static Boolean IsEqual(ValueType x, ValueType y)
        {
            bool z;
            if (object.ReferenceEquals(x, null))
            {
                if (object.ReferenceEquals(y, null))
                {
                    z = true;
                }
                else
                {
                    if (object.ReferenceEquals(((BytePointer)y).Memory, null))
                    {
                        z = true;
                    }
                    else
                    {
                        z = false;
                    }
                }
            }
            else
            {
                if (object.ReferenceEquals(y, null))
                {
                    if (object.ReferenceEquals(((BytePointer)x).Memory, null))
                    {
                        z = true;
                    }
                    else
                    {
                        z = false;
                    }
                }
                else
                {
                    // As in MemoryPointer, equality requires the same Memory object and Offset,
                    // and Stride is ignored.
                    if (object.ReferenceEquals(((BytePointer)x).Memory, ((BytePointer)y).Memory) && ((BytePointer)x).Offset == ((BytePointer)y).Offset)
                    {
                        z = true;
                    }
                    else
                    {
                        z = false;
                    }
                }
            }
            return z;
        }

        [SpecialName]
        public static Boolean IsEqualByRef(ref BytePointer x, ref BytePointer y)
        {
            bool z;
            if (object.ReferenceEquals(x.Memory, y.Memory) && x.Offset == y.Offset)
            {
                z = true;
            }
            else
            {
                z = false;
            }
            return z;
        }

        [SpecialName]
        public static Boolean IsNotEqual(ValueType x, ValueType y)
        {
            bool z;
            z = !IsEqual(x, y);
            return z;
        }

        [SpecialName]
        public static Boolean IsNotEqualByRef(ref BytePointer x, ref BytePointer y)
        {
            bool z;
            z = !IsEqualByRef(ref x, ref y);
            return z;
        }

        [IndexerName("Element")]
        public UInt32Cursor this[int i]
        {
            get
            {
                return new UInt32Cursor(Memory, Offset + Stride * 4 * i);
            }
        }

        [SpecialName]
        public static BytePointer Advance(ref BytePointer pointer, int i)
        {
            // Moves by i elements of Stride * 4 bytes each; Memory and Stride stay the same.
            return new BytePointer(pointer.Memory, pointer.Offset + pointer.Stride * 4 * i, pointer.Stride);
        }

        [SpecialName]
        public static Int32 Distance(ref BytePointer x, ref BytePointer y)
        {
            // Integer element count using x's stride; a zero stride throws DivideByZeroException.
            return (x.Offset - y.Offset) / (x.Stride * 4);
        }

        [SpecialName]
        public static MemoryPointer ToMemoryPointer(ref BytePointer pointer)
        {
            // A widening conversion: the writable buffer is stored in MemoryPointer's
            // ReadableBuffer field.
            return new MemoryPointer(pointer.Memory, pointer.Offset, pointer.Stride);
        }

        /// <summary>
        /// Sets dwCount consecutive bytes from Offset to j, one byte at a time, ignoring Stride. A
        /// count of zero or less writes nothing.
        /// </summary>
        public static void Fill(BytePointer i, byte j, int dwCount)
        {
            for (int x = 0; x < dwCount; x++)
            {
                i.Memory.WriteByte(i.Offset + x, j);
            }
        }

        [SpecialName]
        public static BufferSpan ToBufferSpan(ref BytePointer pointer)
        {
            // Stride is lost in the span and position forms.
            return new BufferSpan(pointer.Memory, pointer.Offset);
        }

        [SpecialName]
        public static BufferPosition ToBufferPosition(ref BytePointer pointer)
        {
            return new BufferPosition(pointer.Memory, pointer.Offset);
        }
    }

    /// <summary>
    /// Holds a 32-bit value either directly or through a cursor; ToUInt32 prefers the cursor
    /// whenever one is set.
    /// </summary>
    internal class ValueHolder
    {
        private UInt32Cursor cursor;
        private DWORD value;

        public ValueHolder(DWORD value)
        {
            this.value = value;
        }

        public ValueHolder(ValueHolder source)
        {
            cursor = source.cursor;
        }

        public ValueHolder(UInt32Cursor i)
        {
            cursor = i;
        }

        [SpecialName]
        public static DWORD ToUInt32(ValueHolder i)
        {
            uint dw;
            if (UInt32Cursor.Equal(i.cursor, null))
            {
                // No cursor: the value given to the constructor is returned.
                dw = i.value;
            }
            else
            {
                // With a cursor, its element 0 is read on each call, so later changes in the
                // underlying buffer show up.
                dw = i.cursor[0];
            }
            return dw;
        }

        [SpecialName]
        public static void SetValue(ref ValueHolder i, DWORD dw)
        {
            // Rebinds the caller's reference to a new holder with dw stored directly. Memory
            // behind any old cursor is not written, and other references to the old holder keep
            // seeing the old data.
            i = new ValueHolder(dw);
        }

        [SpecialName]
        public static ref UInt32Cursor GetContentRef(ValueHolder i)
        {
            // Returns a ref to the cursor field, so a caller can replace the cursor in place and
            // change where ToUInt32 reads from.
            return ref (i.cursor);
        }
    }

    /// <summary>
    /// Text box that accepts files dragged from Explorer and shows the path of the first one.
    /// </summary>
    internal class FileDropTextBox : System.Windows.Forms.TextBox
    {
        public FileDropTextBox()
        {
            // If any of this setup throws, the finally block disposes the control, as in
            // DigitsTextBox.
            bool constructed = false;
            try
            {
                this.AllowDrop = true;
                this.DragDrop += new System.Windows.Forms.DragEventHandler(this.OnFileDragDrop);
                this.DragEnter += new System.Windows.Forms.DragEventHandler(this.OnFileDragEnter);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Dispose(true);
                }
            }
        }

        private void OnFileDragDrop(Object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] names = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first path is kept; any further dropped files are ignored.
                this.Text = names[0];
            }
        }

        private void OnFileDragEnter(Object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Copy is offered only for file-drop data; for anything else None shows the
                // no-drop cursor, and the drop is not raised.
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }
    }
}
