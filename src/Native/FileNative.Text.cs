/*
 * Handles text in seven code pages: a static table class builds, in field order, one strict
 * encoding per page (exception fallbacks), parallel per-page function tables and pre-encoded
 * constant texts, and the methods below pick entries by code page. Path methods split, normalize
 * and combine encoded paths by stepping character by character with
 * GetCharacterLengthWithCodePage. Conversions decode the bytes to a .NET string and re-encode
 * them, turning the fallback exceptions into uint.MaxValue. Writers are TextBuffers whose
 * ValidLength marks the bytes written so far; most methods report failure as 0 or uint.MaxValue.
 */
using System;
using System.Text;
using Buffers;

namespace Native
{
	internal partial class FileNative
	{
		/// <summary>
		/// Per-code-page tables indexed 0 Shift_JIS, 1 EUC-JP, 2 UTF-8, 3/4 UTF-16 LE/BE, 5/6 UTF-32 LE/BE.
		/// </summary>
		static class EncodingTables
		{
			// Encodings comes first: the texts below are built through it while this class initializes.
			static public readonly Encoding[] Encodings = Array.ConvertAll( new int[] { 932, 51932, 65001, 1200, 1201, 12000, 12001 },
				number => Encoding.GetEncoding( number, new EncoderExceptionFallback(), new DecoderExceptionFallback() ) );
			/// <summary>
			/// Every table here is indexed by code page in the same order as Encodings, so adding a
			/// page means adding an entry to each array at the same index and raising the literal 7
			/// in Texts and GetTextEncoding.
			/// </summary>
			static public readonly CharValidator[] CharValidators = { ValidateShiftJisChar, ValidateEucJpChar, ValidateUtf8Char, ValidateUtf16LeChar, ValidateUtf16BeChar, ValidateUtf32LeChar, ValidateUtf32BeChar };
			static public readonly CharLengthFunction[] CharLengthFunctions = { GetSjisCharLength, GetEucJpCharLength, GetUtf8CharLength, GetUtf16LeCharLength, GetUtf16BeCharLength, GetUtf32LeCharLength, GetUtf32BeCharLength };
			static public readonly CharComparer[] CharComparers = { CompareShiftJisChars, CompareEucJpChars, CompareCodePoints, CompareUtf16LeChars, CompareUtf16BeChars, CompareUtf32LeChars, CompareUtf32BeChars };
			/// <summary>
			/// UTF-8 digits take the ASCII parser because a UTF-8 digit is one byte equal to its
			/// ASCII code.
			/// </summary>
			static public readonly DigitParser[] DigitParsers = { ParseShiftJisDigit, ParseEucJpDigit, ParseAsciiDigit, ParseUtf16LeDigit, ParseUtf16BeDigit, ParseUtf32LeDigit, ParseUtf32BeDigit };
			static public readonly LetterTest[] LetterTests = { IsShiftJisLetter, IsEucJpLetter, IsAsciiLetter, IsUtf16LeLetter, IsUtf16BeLetter, IsUtf32LeLetter, IsUtf32BeLetter };
			// The data of an empty text is its terminator.
			static public readonly BufferPosition[] NullTerminators = Chars( "" ), BackslashChars = Chars( "\\" ), SlashChars = Chars( "/" ), DotChars = Chars( "." );
			/// <summary>
			/// Static initializers run in text order, and each EncodedText constructor calls
			/// GetTextEncoding, which reads Encodings; moving these above Encodings would hit a
			/// null array. Each array holds seven separately allocated texts, each followed by its
			/// own terminator.
			/// </summary>
			static public readonly EncodedText[] LineBreakChars = Texts( "\r\n" ), CarriageReturns = Texts( "\r" ), LineFeeds = Texts( "\n" ), WhitespaceChars = Texts( " \t" ),
				Dots = Texts( "." ), ParentTexts = Texts( ".." ), Asterisks = Texts( "*" ), Colons = Texts( ":" ), Backslashes = Texts( "\\" ), Slashes = Texts( "/" ),
				InvalidWindowsChars = Texts( "\"*/:<>?|" ), InvalidUnixChars = Texts( "\0" ), WindowsForbiddenSequences = Texts( "\\\\" ), UnixForbiddenSequences = Texts( "//" ),
				PlusSigns = Texts( "+" ), MinusSigns = Texts( "-" );
			// Decimal and hexadecimal digit sets; the byte-oriented pages share the ASCII form.
			static public EncodedText DefaultDecimalDigits = new EncodedText( "0123456789", 2 ), Utf16LeDecimalDigits = new EncodedText( "0123456789", 3 ), Utf16BeDecimalDigits = new EncodedText( "0123456789", 4 ),
				Utf32LeDecimalDigits = new EncodedText( "0123456789", 5 ), Utf32BeDecimalDigits = new EncodedText( "0123456789", 6 );
			static public EncodedText DefaultHexDigits = new EncodedText( "0123456789ABCDEFabcdef", 2 ), Utf16LeHexDigits = new EncodedText( "0123456789ABCDEFabcdef", 3 ),
				Utf16BeHexDigits = new EncodedText( "0123456789ABCDEFabcdef", 4 ), Utf32LeHexDigits = new EncodedText( "0123456789ABCDEFabcdef", 5 ), Utf32BeHexDigits = new EncodedText( "0123456789ABCDEFabcdef", 6 );

			/// <summary>
			/// Builds one text per code page 0 to 6. Example: Texts("\r\n") at page 3 encodes
			/// "\r\n\0" into 6 bytes and sets ByteLength to 4.
			/// </summary>
			static EncodedText[] Texts( string value )
			{
				// The length 7 must match the number of entries in Encodings.
				EncodedText[] texts = new EncodedText[ 7 ];
				for( uint codePage = 0; codePage < 7; codePage++ )
				{
					texts[ codePage ] = new EncodedText( value, codePage );
				}
				return texts;
			}

			/// <summary>
			/// Keeps only each text's start position, so the length is lost; for Chars("") that
			/// position is the terminator itself.
			/// </summary>
			static BufferPosition[] Chars( string value )
			{
				return Array.ConvertAll( Texts( value ), text => text.Data );
			}
		}

		/// <summary>
		/// The encodings throw EncoderFallbackException or DecoderFallbackException, both
		/// ArgumentExceptions, on unencodable or invalid input instead of substituting. Example:
		/// page 9 falls back to index 2, UTF-8.
		/// </summary>
		static public Encoding GetTextEncoding( uint codePage )
		{
			// Pages outside the table are handled as UTF-8, as in the conversion dispatch.
			return EncodingTables.Encodings[ codePage < 7 ? (int) codePage : 2 ];
		}

		/// <summary>
		/// Nothing is caught here, so invalid bytes for the page raise the decoder fallback
		/// exception to the caller.
		/// </summary>
		static public string DecodeString( ref EncodedText text, uint codePage )
		{
			return GetTextEncoding( codePage ).GetString( text.ToByteArray() );
		}

		/// <summary>
		/// A null position gives a null string; otherwise the text is built and decoded with the
		/// same FallbackCodePage so both steps agree.
		/// </summary>
		static public string ToPathString( BufferPosition path )
		{
			if( BufferPosition.AreEqual( path, null ) )
			{
				return null;
			}
			EncodedText text = default( EncodedText );
			InitSegment( ref text, path, EncodedText.FallbackCodePage );
			return DecodeString( ref text, EncodedText.FallbackCodePage );
		}

		/// <summary>
		/// Only ByteLength bytes are copied, so no terminator is written; text.Data is not moved,
		/// and the caller's buffer must already have room for the encoded bytes.
		/// </summary>
		static public void LoadText( ref EncodedText text, string value, uint codePage )
		{
			// Encodes value into the buffer text already points at.
			EncodedText encoded = new EncodedText( value, codePage );
			BufferSpan target = BufferSpan.FromPosition( ref text.Data );
			BufferSpan.Copy( ref encoded.Data, ref target, (int) encoded.ByteLength );
			text.ByteLength = encoded.ByteLength;
		}

		//========================================
		// Raw values
		//========================================
		static public void WriteUInt16LittleEndian( ushort value, BufferSpan buffer )
		{
			// Writes the low two bytes of the value, least significant first.
			WriteLittleEndian( value, buffer, 2 );
		}

		static public void WriteUInt32LittleEndian( uint value, BufferSpan buffer )
		{
			WriteLittleEndian( value, buffer, 4 );
		}

		static public void WriteUInt64LittleEndian( ulong value, BufferSpan buffer )
		{
			WriteLittleEndian( value, buffer, 8 );
		}

		/// <summary>
		/// Byte index i gets bits 8i to 8i+7, and bytes above size are dropped. Example: 0x1234
		/// with size 2 writes 0x34 then 0x12.
		/// </summary>
		static void WriteLittleEndian( ulong value, BufferSpan buffer, int size )
		{
			for( int index = 0; index < size; index++ )
			{
				buffer[ index ] = (byte) ( value >> ( index * 8 ) );
			}
		}

		// Counts are in values; WritableBuffer.CopyBytes copies bytes, overlap-safe.
		static public void CopyUInt16Core( RawUInt16Cursor source, ArrayCursor target, uint count )
		{
			// Counts are in 16-bit values, so a count of 3 copies 6 bytes; CopyBytes takes the
			// target first.
			target.Memory.CopyBytes( target.Offset, source.Memory, source.Offset, (int) count * 2 );
		}

		static public void CopyUInt32Core( RawUInt32Cursor source, UInt32Cursor target, uint count )
		{
			target.Memory.CopyBytes( target.Offset, source.Memory, source.Offset, (int) count * 4 );
		}

		static public void CopyUInt64Core( RawUInt64Cursor source, UInt64Cursor target, uint count )
		{
			target.Memory.CopyBytes( target.Offset, source.Memory, source.Offset, (int) count * 8 );
		}

		//========================================
		// Sets and digits
		//========================================
		static bool InSet( BufferPosition character, uint length, ref EncodedText set, byte matching, uint codePage )
		{
			// Equality of the two tests makes matching 1 mean "is in the set" and matching 0 mean
			// "is not in the set"; any nonzero ContainsChar result counts as contained.
			return ( ContainsChar( character, length, ref set, codePage ) != 0 ) == ( matching != 0 );
		}

		/// <summary>
		/// Offset of the last character that is (matching 1) or is not (matching 0) in the set, or uint.MaxValue.
		/// </summary>
		static public uint FindLastOfSet( ref EncodedText text, ref EncodedText set, byte matching, uint codePage )
		{
			// Scans the whole text forward and keeps overwriting last, stepping by character
			// length so every offset is a character start. Example: UTF-8 "a.b." with set "." and
			// matching 1 matches at offsets 1 and 3 and returns 3; an empty text returns
			// uint.MaxValue.
			uint last = uint.MaxValue;
			uint offset = 0;
			while( offset < text.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref text.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( InSet( current, charLength, ref set, matching, codePage ) )
				{
					last = offset;
				}
				offset += charLength;
			}
			return last;
		}

		/// <summary>
		/// Same scan with the guard's stop offset discarded.
		/// </summary>
		static public uint ScanGuarded( BufferPosition text, uint length, ref EncodedText set, byte setMatching, ref EncodedText guard, byte guardMatching, uint codePage )
		{
			uint stop = 0;
			return ScanGuardedWithStop( text, length, ref set, setMatching, ref guard, guardMatching, ref stop, codePage );
		}

		/// <summary>
		/// Offset of the first character matching set; a character matching guard first ends the scan with
		/// uint.MaxValue and its offset in stop (stop is uint.MaxValue otherwise).
		/// </summary>
		static public uint ScanGuardedWithStop( BufferPosition text, uint length, ref EncodedText set, byte setMatching, ref EncodedText guard, byte guardMatching, ref uint stop, uint codePage )
		{
			// stop is reset first so it stays uint.MaxValue when the scan ends on a set match or
			// at length. The set test comes before the guard test, so a character in both sets
			// ends the scan as a match.
			stop = uint.MaxValue;
			uint offset = 0;
			while( offset < length )
			{
				BufferPosition current = BufferPosition.Advance( ref text, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( InSet( current, charLength, ref set, setMatching, codePage ) )
				{
					return offset;
				}
				if( InSet( current, charLength, ref guard, guardMatching, codePage ) )
				{
					stop = offset;
					return uint.MaxValue;
				}
				offset += charLength;
			}
			return uint.MaxValue;
		}

		/// <summary>
		/// Same test with the matched position discarded.
		/// </summary>
		static public byte StartsWithAnyOf( ref EncodedText text, ref EncodedText set, byte ignoreCase, uint codePage )
		{
			uint index = 0;
			return StartsWithAnyOfIndexed( ref text, ref set, ignoreCase, ref index, codePage );
		}

		/// <summary>
		/// Whether text starts with a character of the set; index receives that character's position in the set.
		/// </summary>
		static public byte StartsWithAnyOfIndexed( ref EncodedText text, ref EncodedText set, byte ignoreCase, ref uint index, uint codePage )
		{
			// An empty text matches nothing, and index is only written on a match.
			if( text.ByteLength == 0 )
			{
				return 0;
			}
			uint length = GetCharacterLengthWithCodePage( text.Data, codePage );
			uint offset = 0;
			// position counts set characters, not bytes. Example: set "+-" and text "-5" match at
			// position 1.
			for( uint position = 0; offset < set.ByteLength; position++ )
			{
				BufferPosition current = BufferPosition.Advance( ref set.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( CompareChars( current, charLength, text.Data, length, ignoreCase, codePage ) == 0 )
				{
					index = position;
					return 1;
				}
				offset += charLength;
			}
			return 0;
		}

		/// <summary>
		/// A digit must be exactly one code unit: 1 byte here, 2 for UTF-16, 4 for UTF-32; anything
		/// else is not a digit and value is left unchanged.
		/// </summary>
		static public byte ParseAsciiDigit( BufferPosition text, uint length, ref uint value )
		{
			return length == 1 ? DigitValue( text[ 0 ], ref value ) : (byte) 0;
		}

		static public byte ParseUtf16Digit( BufferPosition text, uint length, ref uint value, byte littleEndian )
		{
			return length == 2 ? DigitValue( ReadUtf16Unit( text, littleEndian ), ref value ) : (byte) 0;
		}

		static public byte ParseUtf32Digit( BufferPosition text, uint length, ref uint value, byte littleEndian )
		{
			return length == 4 ? DigitValue( ReadUtf32Unit( text, littleEndian ), ref value ) : (byte) 0;
		}

		/// <summary>
		/// Only '0' to '9' qualify; '7' (0x37) gives 7.
		/// </summary>
		static byte DigitValue( uint code, ref uint value )
		{
			if( code < '0' || code > '9' )
			{
				return 0;
			}
			value = code - '0';
			return 1;
		}

		//========================================
		// Paths
		//========================================
		/// <summary>
		/// Splits at the last separator; directory keeps that separator, so directory and name together are the path.
		/// </summary>
		static public void SplitPathCore( ref EncodedText path, ref EncodedText directory, ref EncodedText name, BufferPosition separator, uint codePage )
		{
			// The copy is taken before directory and name are written, so the split still works if
			// either refers to the same variable as path.
			EncodedText source = path;
			uint split = FindLastIndexWithCodePage( ref source, separator, codePage );
			// Adding the separator's length keeps it in directory. Example: UTF-8 "a/b/c" finds
			// "/" at 3, splits at 4, giving "a/b/" and "c"; with no separator, directory is empty
			// and name is the whole path.
			split = split == uint.MaxValue ? 0 : split + GetCharacterLengthWithCodePage( separator, codePage );
			SetText( ref directory, source.Data, split );
			SetText( ref name, BufferPosition.Advance( ref source.Data, (int) split ), source.ByteLength - split );
		}

		/// <summary>
		/// As SplitPathCore, then the extension runs from the name's last dot (kept) to its end; no dot, no extension.
		/// </summary>
		static public void SplitFullPathCore( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension, BufferPosition separator, uint codePage )
		{
			EncodedText file = default( EncodedText );
			SplitPathCore( ref path, ref directory, ref file, separator, codePage );
			// Example: "dir/x.tar.gz" gives name "x.tar" and extension ".gz"; ".bashrc" has its
			// dot at 0, so name is empty and the extension is ".bashrc".
			uint dot = FindLastIndexWithCodePage( ref file, GetDotChar( codePage ), codePage );
			if( dot == uint.MaxValue )
			{
				dot = file.ByteLength;
			}
			SetText( ref name, file.Data, dot );
			SetText( ref extension, BufferPosition.Advance( ref file.Data, (int) dot ), file.ByteLength - dot );
		}

		/// <summary>
		/// Appends the path's components after the root already written: empty and "." parts are dropped and ".."
		/// removes the previous part; a ".." with nothing to remove is kept in a relative path and dropped after a root.
		/// </summary>
		static public byte NormalizePathTail( ref EncodedText path, ref TextBuffer writer, byte relative, uint codePage, uint platform )
		{
			ref EncodedText separator = ref GetPathSeparatorForPlatform( codePage, platform );
			ref EncodedText current = ref GetDotText( codePage );
			ref EncodedText parent = ref GetParentText( codePage );
			BufferPosition stop = BufferPosition.CastFromValue( null );
			EncodedText rest = path;
			EncodedText part = default( EncodedText );
			// start marks where the root ends; ".." trimming never cuts below it. depth counts the
			// parts written since start that a ".." may remove.
			uint start = writer.ValidLength;
			uint depth = 0;
			while( rest.ByteLength > 0 )
			{
				uint found = FindChar( rest.Data, rest.ByteLength, separator.Data, 1, stop, codePage );
				SetText( ref part, rest.Data, found == uint.MaxValue ? rest.ByteLength : found );
				// Consumes the part and its separator; with no separator the rest is consumed and
				// the loop ends after this part.
				SkipBytes( ref rest, found == uint.MaxValue ? rest.ByteLength : found + separator.ByteLength );
				if( part.ByteLength == 0 || CompareTextWithCodePage( ref part, ref current, uint.MaxValue, 0, codePage ) == 0 )
				{
					continue;
				}
				if( CompareTextWithCodePage( ref part, ref parent, uint.MaxValue, 0, codePage ) != 0 )
				{
					depth++;
				}
				else if( depth > 0 )
				{
					// Removes the last written part. Example: writer "/" (start 1) with parts "a",
					// "b", "..": written becomes "/a/b", the tail "a/b" has its last separator at
					// 1, and ValidLength becomes 2, leaving "/a".
					EncodedText written = default( EncodedText );
					GetWrittenText( ref writer, ref written );
					SkipBytes( ref written, start );
					uint last = FindLastIndexWithCodePage( ref written, separator.Data, codePage );
					writer.ValidLength = last == uint.MaxValue ? start : start + last;
					depth--;
					continue;
				}
				else if( relative == 0 )
				{
					continue;
				}
				// The separator goes only between parts, never straight after the root; a failing
				// append returns 0 with the writer partly written.
				if( ( writer.ValidLength > start && AppendSegment( ref writer, ref separator ) == 0 ) || AppendSegment( ref writer, ref part ) == 0 )
				{
					return 0;
				}
			}
			return 1;
		}

		/// <summary>
		/// Converts both paths to codePage and joins them in work (an absolute second path replaces the first), then
		/// writes the normalized, terminated result to output.
		/// </summary>
		static public byte CombinePathsCore( ref EncodedText first, uint firstCodePage, ref EncodedText second, uint secondCodePage, ref TextBuffer work, ref TextBuffer output, uint codePage, uint platform )
		{
			EncodedText combined = default( EncodedText );
			// Both buffers are reset, so earlier contents are discarded. Example: "a" and "b" join
			// as "a/b"; an absolute second path is used alone.
			work.ValidLength = 0;
			output.ValidLength = 0;
			if( first.ByteLength > 0 && ( second.ByteLength == 0 || IsAbsolutePathForPlatform( ref second, secondCodePage, platform ) == 0 ) )
			{
				// A doubled separator is collapsed by the normalization.
				if( AppendConverted( ref first, firstCodePage, ref work, codePage ) == uint.MaxValue || AppendSegment( ref work, ref GetPathSeparatorForPlatform( codePage, platform ) ) == 0 )
				{
					return 0;
				}
			}
			if( AppendConverted( ref second, secondCodePage, ref work, codePage ) == uint.MaxValue )
			{
				return 0;
			}
			// combined views work's bytes while NormalizePathCore writes output, so work and
			// output must not share storage.
			GetWrittenText( ref work, ref combined );
			if( NormalizePathCore( ref combined, ref output, codePage, platform ) == 0 )
			{
				return 0;
			}
			// The terminator is added only after normalization succeeds.
			return AppendTerminatorWithCodePage( ref output, codePage );
		}

		//========================================
		// Writing characters
		//========================================
		static uint AppendByteArray( ref TextBuffer writer, byte[] bytes )
		{
			EncodedText text = default( EncodedText );
			SetText( ref text, new BufferPosition( new ByteArrayBuffer( bytes ), 0 ), (uint) bytes.Length );
			// Returns the byte count appended, or uint.MaxValue when AppendSegment reports 0.
			return AppendSegment( ref writer, ref text ) == 0 ? uint.MaxValue : text.ByteLength;
		}

		/// <summary>
		/// Appends the character with code point index; returns the bytes written or uint.MaxValue.
		/// </summary>
		static uint AppendCodePoint( uint index, ref TextBuffer writer, uint codePage )
		{
			// char.ConvertFromUtf32 throws for values above 0x10FFFF and for the surrogate range,
			// so those are rejected first. Characters the page cannot encode still raise
			// EncoderFallbackException to the caller. Example: 0x1F600 becomes a surrogate pair, 4
			// bytes in UTF-8 or UTF-16.
			if( index > 0x10FFFF || 0xD800 <= index && index <= 0xDFFF )
			{
				return uint.MaxValue;
			}
			return AppendByteArray( ref writer, GetTextEncoding( codePage ).GetBytes( char.ConvertFromUtf32( (int) index ) ) );
		}

		static public uint AppendIndexedAscii( uint index, ref TextBuffer writer )
		{
			// Only ASCII has the same single byte in Shift_JIS, EUC-JP and UTF-8.
			return index < 0x80 ? AppendCodePoint( index, ref writer, 2 ) : uint.MaxValue;
		}

		static public uint AppendIndexedUtf16( uint index, ref TextBuffer writer, byte littleEndian )
		{
			// Page 3 is UTF-16 LE and page 4 UTF-16 BE; a code point above 0xFFFF is written as
			// two units.
			return AppendCodePoint( index, ref writer, littleEndian != 0 ? 3u : 4u );
		}

		static public uint AppendIndexedUtf32( uint index, ref TextBuffer writer, byte littleEndian )
		{
			return AppendCodePoint( index, ref writer, Utf32Page( littleEndian ) );
		}

		static public byte AppendByteChar( ref TextBuffer writer, byte character, uint codePage )
		{
			// Reduces the byte count to 1 on success and 0 on uint.MaxValue.
			return AppendIndexedText( character, ref writer, codePage ) == uint.MaxValue ? (byte) 0 : (byte) 1;
		}

		/// <summary>
		/// Reverses the order of the written characters, keeping the bytes of each character in order.
		/// </summary>
		static public void ReverseWritten( ref TextBuffer writer, uint codePage )
		{
			EncodedText text = default( EncodedText );
			GetWrittenText( ref writer, ref text );
			// The bytes are copied first because writing into the same storage would overwrite
			// characters not yet read; lengths are read from the copy for the same reason.
			BufferPosition copy = new BufferPosition( new ByteArrayBuffer( text.ToByteArray() ), 0 );
			uint offset = 0;
			while( offset < text.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref copy, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				// A character at offset o with length L lands at ByteLength - o - L. Example:
				// UTF-8 "aé" (3 bytes): "a" goes to 2 and "é" to 0, giving "éa" with é's two bytes
				// still in order.
				BufferSpan target = BufferSpan.Advance( ref writer.Storage, (int) ( text.ByteLength - offset - charLength ) );
				BufferSpan.Copy( ref current, ref target, (int) charLength );
				offset += charLength;
			}
		}

		//========================================
		// Conversion
		//========================================
		/// <summary>
		/// Appends the text decoded with source and encoded with target; returns the bytes written, or uint.MaxValue
		/// (writer unchanged) for invalid input or too little room.
		/// </summary>
		static public uint ConvertWithEncodings( ref EncodedText text, Encoding source, ref TextBuffer output, Encoding target )
		{
			try
			{
				// Decoding and encoding finish before anything is appended, so a fallback
				// exception (an ArgumentException) leaves output untouched.
				return AppendByteArray( ref output, target.GetBytes( source.GetString( text.ToByteArray() ) ) );
			}
			catch( ArgumentException )
			{
				return uint.MaxValue;
			}
		}

		/// <summary>
		/// Both encodings are resolved from names before the same round trip.
		/// </summary>
		static public uint ConvertEncoding( ref EncodedText text, string sourceName, ref TextBuffer output, string targetName )
		{
			return ConvertWithEncodings( ref text, GetEncodingOrUtf8( sourceName ), ref output, GetEncodingOrUtf8( targetName ) );
		}

		static public uint AppendConverted( ref EncodedText text, uint sourceCodePage, ref TextBuffer writer, uint targetCodePage )
		{
			// Code pages outside the table convert as UTF-8 through GetTextEncoding.
			return ConvertWithEncodings( ref text, GetTextEncoding( sourceCodePage ), ref writer, GetTextEncoding( targetCodePage ) );
		}

		static uint Utf32Page( byte littleEndian )
		{
			// Page 5 is UTF-32 LE and page 6 UTF-32 BE.
			return littleEndian != 0 ? 5u : 6u;
		}

		/// <summary>
		/// UTF-16 text to UTF-32 (both directions of the code page dispatch call this).
		/// </summary>
		static public uint ConvertUtf16Utf32( ref EncodedText text, byte utf16LittleEndian, ref TextBuffer output, byte littleEndian )
		{
			// The flag selects page 3 or 4 for the source and page 5 or 6 for the target.
			return AppendConverted( ref text, utf16LittleEndian != 0 ? 3u : 4u, ref output, Utf32Page( littleEndian ) );
		}

		static public uint ReorderUtf32Input( ref EncodedText text, byte inputLittleEndian, ref TextBuffer output, byte littleEndian )
		{
			// Reads UTF-32 in the input order and writes it in littleEndian order; equal flags
			// re-encode the text in the same order.
			return AppendConverted( ref text, Utf32Page( inputLittleEndian ), ref output, Utf32Page( littleEndian ) );
		}

		static public uint ReorderUtf32Output( ref EncodedText text, byte outputLittleEndian, ref TextBuffer output, byte littleEndian )
		{
			// The opposite direction: reads in littleEndian order and writes in the output order.
			return AppendConverted( ref text, Utf32Page( littleEndian ), ref output, Utf32Page( outputLittleEndian ) );
		}

		// The non-managed conversions reject invalid UTF-32 as well; the managed ones let it through as U+FFFD.
		static public uint DecodeNativeToUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian, string name )
		{
			return ConvertWithEncodings( ref text, GetEncodingOrUtf8( name ), ref output, GetTextEncoding( Utf32Page( littleEndian ) ) );
		}

		static public uint EncodeNativeFromUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian, string name )
		{
			return ConvertWithEncodings( ref text, GetTextEncoding( Utf32Page( littleEndian ) ), ref output, GetEncodingOrUtf8( name ) );
		}

		static public uint ConvertUtf8ToUtf32Core( ref EncodedText text, ref TextBuffer output, byte littleEndian, byte managed )
		{
			if( managed != 0 )
			{
				// UTF32Encoding takes the big-endian flag, hence littleEndian == 0, and the second
				// argument turns off the byte order mark.
				return ConvertWithEncodings( ref text, GetEncodingOrUtf8( "utf-8" ), ref output, new UTF32Encoding( littleEndian == 0, false ) );
			}
			return DecodeNativeToUtf32( ref text, ref output, littleEndian, "utf-8" );
		}

		static public uint ConvertUtf32ToUtf8Core( ref EncodedText text, ref TextBuffer output, byte littleEndian, byte managed )
		{
			// The managed decoder uses UTF32Encoding's default fallback, unlike the
			// exception-fallback table encodings used below.
			if( managed != 0 )
			{
				return ConvertWithEncodings( ref text, new UTF32Encoding( littleEndian == 0, false ), ref output, GetEncodingOrUtf8( "utf-8" ) );
			}
			return EncodeNativeFromUtf32( ref text, ref output, littleEndian, "utf-8" );
		}
	}
}
