/*
 * Bridges a byte-buffer text model to Windows files, raw disk devices and delegate callbacks, and
 * reports most outcomes as byte 1 or 0. The file helpers measure a terminated path buffer with
 * InitSegment, turn it into a string with ReadText, and catch any exception thrown in their try
 * blocks. ScanDiskDrives fills caller arrays through WMI queries, TryGetDiskGeometry and the
 * partition helpers. Text routines work on EncodedText views (Data, ByteLength) and TextBuffer
 * writers (Storage, ValidLength, Capacity), and each character step is chosen per code page from
 * EncodingTables, so search, parse, path and format code all depend on those tables agreeing. Most
 * wrappers only supply EncodedText.DefaultCodePage or EncodedText.PlatformCode, and platform 0
 * selects backslash rules.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Buffers;

namespace Native
{
	internal partial class FileNative
	{
		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report why an open failed, which
		/// GetLastErrorMessage relies on; CharSet.Auto makes the marshaller pass the file name as
		/// UTF-16 on NT-based Windows.
		/// </summary>
		[DllImport( "kernel32.dll", CharSet = CharSet.Auto, SetLastError = true )]
		static extern IntPtr CreateFile( string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile );

		/// <summary>
		/// Returns false when the handle cannot be closed; because SetLastError is set, the reason
		/// stays readable through Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport( "kernel32.dll", SetLastError = true )]
		static extern bool CloseHandle( IntPtr handle );

		/// <summary>
		/// Writes at most size characters into buffer and returns the count written, or 0 on
		/// failure; it is reached only through FormatSystemMessage.
		/// </summary>
		[DllImport( "kernel32.dll", CharSet = CharSet.Auto, SetLastError = true )]
		static extern uint FormatMessage( uint flags, IntPtr source, uint messageId, uint languageId, StringBuilder buffer, int size, IntPtr arguments );

		//========================================
		// Handles and files
		//========================================
		static public bool IsInvalidHandle( IntPtr handle )
		{
			// A handle counts as invalid when it is zero or its 32-bit value is -1, which is what
			// CreateFile returns when the open fails; TryGetDiskGeometry checks the result of
			// OpenFile this way.
			return handle == IntPtr.Zero || handle.ToInt32() == -1;
		}

		static public IntPtr OpenFile( string fileName, uint access, uint share, uint security, uint creation, uint flags, uint template )
		{
			// The security and template arguments arrive as uint and are widened to pointers, so
			// callers pass 0 to get null pointers, as TryGetDiskGeometry does for both.
			return CreateFile( fileName, access, share, new IntPtr( (long) security ), creation, flags, new IntPtr( (long) template ) );
		}

		static public bool CloseFileHandle( IntPtr handle )
		{
			return CloseHandle( handle );
		}

		static public uint FormatSystemMessage( uint flags, IntPtr source, uint messageId, uint languageId, StringBuilder buffer, int size, IntPtr arguments )
		{
			return FormatMessage( flags, source, messageId, languageId, buffer, size, arguments );
		}

		/// <summary>
		/// Opens an existing file, with Read access when readOnly is nonzero and ReadWrite
		/// otherwise. On success it returns 1 and sets stream. On any failure (missing file, bad
		/// path, sharing or access denial) it returns 0 and leaves stream as it was.
		/// </summary>
		static public byte TryOpenRead( BufferPosition path, byte readOnly, ref FileStream stream )
		{
			try
			{
				EncodedText text = default( EncodedText );
				// The path buffer must hold a terminator in the fallback code page, because
				// InitSegment scans for it without a length bound; ReadText then decodes exactly
				// the measured bytes with the same code page.
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				string fileName = text.ReadText( EncodedText.FallbackCodePage );
				FileAccess access = readOnly != 0 ? FileAccess.Read : FileAccess.ReadWrite;
				// FileMode.Open fails when the file does not exist. The ref argument is assigned
				// only after construction succeeds, and from then on the caller owns the stream
				// and closes it with CloseStream.
				stream = new FileStream( fileName, FileMode.Open, access );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Creates the file, or truncates it to zero length if it already exists (FileMode.Create),
		/// and opens it for reading and writing; any exception returns 0 with stream unchanged.
		/// </summary>
		static public byte TryCreateWrite( BufferPosition path, ref FileStream stream )
		{
			try
			{
				EncodedText text = default( EncodedText );
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				string fileName = text.ReadText( EncodedText.FallbackCodePage );
				stream = new FileStream( fileName, FileMode.Create, FileAccess.ReadWrite );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Close and Dispose both release the handle, and the second call has no further effect
		/// after the first; the stream must not be used afterwards.
		/// </summary>
		static public void CloseStream( FileStream stream )
		{
			stream.Close();
			stream.Dispose();
		}

		/// <summary>
		/// Length throws for a closed or non-seekable stream; such failures return 0 and leave
		/// length untouched.
		/// </summary>
		static public byte TryGetLength( FileStream stream, ref long length )
		{
			try
			{
				length = stream.Length;
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Positions the stream at the absolute offset and reads length bytes into buffer. length
		/// is cast to int, so it must not exceed int.MaxValue.
		/// </summary>
		static public byte TryReadAt( FileStream stream, long offset, uint length, BufferSpan buffer )
		{
			try
			{
				stream.Seek( offset, SeekOrigin.Begin );
				// Any count other than length, as ReadFrom reports it, yields 0, so reaching the
				// end of the file before length bytes counts as failure.
				if( buffer.ReadFrom( stream, (int) length ) != (int) length )
				{
					return 0;
				}
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Seeks to the absolute offset and writes length bytes from data through WriteTo; success
		/// means only that neither call threw, because no written count is checked.
		/// </summary>
		static public byte TryWriteAt( FileStream stream, long offset, uint length, BufferPosition data )
		{
			try
			{
				stream.Seek( offset, SeekOrigin.Begin );
				data.WriteTo( stream, (int) length );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Writes value as four bytes, least significant first, at the absolute offset; for example
		/// 0x11223344 is written as 44 33 22 11. value is passed by ref but never changed.
		/// </summary>
		static public byte TryWriteUInt32At( FileStream stream, long offset, uint length, ref uint value )
		{
			// A length other than 4 throws before the try block, so the caller receives an
			// exception instead of a 0 result.
			if( length != 4 )
			{
				throw new Exception();
			}
			try
			{
				stream.Seek( offset, SeekOrigin.Begin );
				byte[] bytes = new byte[ 4 ];
				bytes[ 0 ] = Byte0Of32( value );
				bytes[ 1 ] = Byte1Of32( value );
				bytes[ 2 ] = Byte2Of32( value );
				bytes[ 3 ] = Byte3Of32( value );
				stream.Write( bytes, 0, 4 );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns a fresh BufferSpan of size bytes; CombinePathsToBufferWithCodePage uses one as
		/// scratch space.
		/// </summary>
		static public BufferSpan AllocateBuffer( uint size )
		{
			return new BufferSpan( size );
		}

		static public void ReleaseBuffer( BufferSpan buffer )
		{
		}

		static public void ReleaseObject( object value )
		{
		}

		/// <summary>
		/// The path is converted with ToPathString, and a null result counts as not existing.
		/// File.Exists reports false instead of throwing for missing files, empty or malformed
		/// paths and access problems, so 0 does not say which of these happened.
		/// </summary>
		static public byte TryFileExists( BufferPosition path )
		{
			try
			{
				string fileName = ToPathString( path );
				if( fileName == null )
				{
					return 0;
				}
				return File.Exists( fileName ) ? (byte) 1 : (byte) 0;
			}
			catch
			{
				return 0;
			}
		}

		//========================================
		// Integer byte order
		//========================================
		static public ushort SwapBytes16( ushort value )
		{
			// Moves the low byte to the top and the high byte to the bottom; for example 0x1234
			// becomes 0x3412.
			return (ushort) ( ( (uint) LowByte16( value ) << 8 ) + (uint) HighByte16( value ) );
		}

		/// <summary>
		/// Swaps unconditionally, while the ToLittleEndian and FromLittleEndian helpers below
		/// return their argument unchanged, so together these conversions treat the running
		/// machine's byte order as little-endian.
		/// </summary>
		static public ushort ToBigEndian16( ushort value )
		{
			return SwapBytes16( value );
		}

		static public uint SwapBytes32( uint value )
		{
			// Byte 0 (least significant) moves to bits 24-31 and byte 3 to bits 0-7, so 0x11223344
			// becomes 0x44332211. Addition acts like OR here because the shifted bytes never
			// overlap.
			return
				( (uint) Byte0Of32( value ) << 24 ) +
				( (uint) Byte1Of32( value ) << 16 ) +
				( (uint) Byte2Of32( value ) <<  8 ) +
				(uint) Byte3Of32( value );
		}

		static public uint ToBigEndian32( uint value )
		{
			return SwapBytes32( value );
		}

		static public ulong SwapBytes64( ulong value )
		{
			// Same reversal over eight bytes; for example 0x0102030405060708 becomes
			// 0x0807060504030201.
			return
				( (ulong) Byte0Of64( value ) << 56 ) +
				( (ulong) Byte1Of64( value ) << 48 ) +
				( (ulong) Byte2Of64( value ) << 40 ) +
				( (ulong) Byte3Of64( value ) << 32 ) +
				( (ulong) Byte4Of64( value ) << 24 ) +
				( (ulong) Byte5Of64( value ) << 16 ) +
				( (ulong) Byte6Of64( value ) <<  8 ) +
				(ulong) Byte7Of64( value );
		}

		static public ulong ToBigEndian64( ulong value )
		{
			return SwapBytes64( value );
		}

		static public ushort ToLittleEndian16( ushort value )
		{
			return value;
		}

		static public ushort FromLittleEndian16( ushort value )
		{
			return value;
		}

		static public uint ToLittleEndian32( uint value )
		{
			return value;
		}

		static public uint FromLittleEndian32( uint value )
		{
			return value;
		}

		static public ulong ToLittleEndian64( ulong value )
		{
			return value;
		}

		static public ulong FromLittleEndian64( ulong value )
		{
			return value;
		}

		/// <summary>
		/// Counts whole seconds from the origin built below to the current UTC time, and the cast
		/// drops the fractional part. DateTime subtraction ignores Kind, so the unspecified-kind
		/// origin is compared as if it were UTC. TryGetWriteTime counts from the same origin, so
		/// its results can be compared with this value.
		/// </summary>
		static public uint GetSecondsSince2000()
		{
			DateTime origin = new DateTime( 2000, 1, 1 );
			return (uint) ( DateTime.UtcNow - origin ).TotalSeconds;
		}

		/// <summary>
		/// Fills four bytes from the cryptographic generator and reads them with BitConverter in
		/// machine byte order; because every byte is random, the byte order does not bias the
		/// result.
		/// </summary>
		static public uint GenerateRandomUInt32()
		{
			byte[] bytes = new byte[ 4 ];
			using( RNGCryptoServiceProvider generator = new RNGCryptoServiceProvider() )
			{
				generator.GetBytes( bytes );
			}
			return BitConverter.ToUInt32( bytes, 0 );
		}

		/// <summary>
		/// File.Delete does not throw when the file is absent, so a missing file still returns 1. A
		/// 0 comes from bad paths, a missing directory, a file in use or denied access.
		/// </summary>
		static public byte TryDeleteFile( BufferPosition path )
		{
			try
			{
				EncodedText text = default( EncodedText );
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				File.Delete( text.ReadText( EncodedText.FallbackCodePage ) );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Performs the same decode-and-delete steps as TryDeleteFile, with the same results for
		/// missing and locked files.
		/// </summary>
		static public byte TryRemoveFile( BufferPosition path )
		{
			try
			{
				EncodedText text = default( EncodedText );
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				File.Delete( text.ReadText( EncodedText.FallbackCodePage ) );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// File.Copy is called without overwrite, so an existing target makes the copy fail and
		/// return 0; both paths are decoded with the fallback code page.
		/// </summary>
		static public byte TryCopyFile( BufferPosition source, BufferPosition target )
		{
			try
			{
				EncodedText sourceText = default( EncodedText );
				EncodedText targetText = default( EncodedText );
				InitSegment( ref sourceText, source, EncodedText.FallbackCodePage );
				InitSegment( ref targetText, target, EncodedText.FallbackCodePage );
				File.Copy( sourceText.ReadText( EncodedText.FallbackCodePage ), targetText.ReadText( EncodedText.FallbackCodePage ) );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// File.Move fails when the target already exists or the source is missing; callers that
		/// need to replace a target use MoveFileReplacing.
		/// </summary>
		static public byte TryMoveFile( BufferPosition source, BufferPosition target )
		{
			try
			{
				EncodedText sourceText = default( EncodedText );
				EncodedText targetText = default( EncodedText );
				InitSegment( ref sourceText, source, EncodedText.FallbackCodePage );
				InitSegment( ref targetText, target, EncodedText.FallbackCodePage );
				File.Move( sourceText.ReadText( EncodedText.FallbackCodePage ), targetText.ReadText( EncodedText.FallbackCodePage ) );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Deletes an existing target first and then moves. If the delete fails, 0 returns and the
		/// source stays where it was. If the move fails after a successful delete, the old target
		/// is already gone.
		/// </summary>
		static public byte MoveFileReplacing( BufferPosition source, BufferPosition target )
		{
			try
			{
				EncodedText sourceText = default( EncodedText );
				EncodedText targetText = default( EncodedText );
				InitSegment( ref sourceText, source, EncodedText.FallbackCodePage );
				InitSegment( ref targetText, target, EncodedText.FallbackCodePage );
				// TryDeleteFile receives the original buffer and decodes it again, which gives the
				// same string as targetText here.
				if( File.Exists( targetText.ReadText( EncodedText.FallbackCodePage ) ) && TryDeleteFile( target ) == 0 )
				{
					return 0;
				}
				File.Move( sourceText.ReadText( EncodedText.FallbackCodePage ), targetText.ReadText( EncodedText.FallbackCodePage ) );
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// FileInfo.Length throws for a missing file or a directory, which gives 0; size is written
		/// only on success.
		/// </summary>
		static public byte TryGetFileSize( BufferPosition path, ref long size )
		{
			try
			{
				EncodedText text = default( EncodedText );
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				string fileName = text.ReadText( EncodedText.FallbackCodePage );
				size = new FileInfo( fileName ).Length;
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Looks up the last write time in UTC inside the try; the conversion after it runs only
		/// once the lookup succeeded and counts seconds from the same origin as
		/// GetSecondsSince2000.
		/// </summary>
		static public byte TryGetWriteTime( BufferPosition path, ref uint seconds )
		{
			DateTime writeTime;
			try
			{
				EncodedText text = default( EncodedText );
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				string fileName = text.ReadText( EncodedText.FallbackCodePage );
				writeTime = File.GetLastWriteTimeUtc( fileName );
			}
			catch
			{
				return 0;
			}
			DateTime origin = new DateTime( 2000, 1, 1 );
			seconds = (uint) ( writeTime - origin ).TotalSeconds;
			return 1;
		}

		/// <summary>
		/// Directory.CreateDirectory also creates missing parent directories and succeeds when the
		/// directory already exists, so 1 means the directory is present afterwards.
		/// </summary>
		static public byte TryCreateDirectory( BufferPosition path )
		{
			try
			{
				EncodedText text = default( EncodedText );
				InitSegment( ref text, path, EncodedText.FallbackCodePage );
				string directory = text.ReadText( EncodedText.FallbackCodePage );
				Directory.CreateDirectory( directory );
			}
			catch
			{
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Shows the modal GeometryDialog built from name, option and value. owner must be a
		/// Windows Forms IWin32Window or null, or the cast throws. Returns 1 only for
		/// DialogResult.OK, and the using block disposes the dialog on every path.
		/// </summary>
		static public byte ShowSettingsDialog( object owner, string name, bool option, ValueType value )
		{
			using( GeometryDialog dialog = new GeometryDialog( name, option, value ) )
			{
				if( dialog.ShowDialog( (System.Windows.Forms.IWin32Window) owner ) != System.Windows.Forms.DialogResult.OK )
				{
					return 0;
				}
				return 1;
			}
		}

		static public DiskState CreateContext()
		{
			return new DiskState();
		}

		//========================================
		// Delegates
		//========================================
		static public byte InvokeUlongCallback( ulong first, ulong second, object state )
		{
			CallbackBinding binding = (CallbackBinding) state;
			object[] arguments = new object[ 3 ];
			arguments[ 0 ] = first;
			arguments[ 1 ] = second;
			arguments[ 2 ] = binding.Target;
			return (byte) binding.Handler.DynamicInvoke( arguments );
		}

		/// <summary>
		/// state must be a Handler. Function is called with the argument, the value and Target, and
		/// must return a boxed int for the unboxing cast to succeed.
		/// </summary>
		static public int InvokeCompareDelegate( CompareArgument argument, object value, object state )
		{
			Handler handler = (Handler) state;
			object[] arguments = new object[ 3 ];
			arguments[ 0 ] = argument;
			arguments[ 1 ] = value;
			arguments[ 2 ] = handler.Target;
			return (int) handler.Function.DynamicInvoke( arguments );
		}

		/// <summary>
		/// state must be a Context. Function receives the value and Target and must return a boxed
		/// byte.
		/// </summary>
		static public byte InvokeByteDelegate( uint value, object state )
		{
			Context context = (Context) state;
			object[] arguments = new object[ 2 ];
			arguments[ 0 ] = value;
			arguments[ 1 ] = context.Target;
			return (byte) context.Function.DynamicInvoke( arguments );
		}

		/// <summary>
		/// state must be a CallbackSlot. Handler receives both values and Target and must return a
		/// boxed byte.
		/// </summary>
		static public byte InvokeWriteDelegate( uint first, uint second, object state )
		{
			CallbackSlot slot = (CallbackSlot) state;
			object[] arguments = new object[ 3 ];
			arguments[ 0 ] = first;
			arguments[ 1 ] = second;
			arguments[ 2 ] = slot.Target;
			return (byte) slot.Handler.DynamicInvoke( arguments );
		}

		/// <summary>
		/// Prepares text for a double-quoted WMI query literal by putting a backslash before each
		/// quote and doubling each backslash; for example \\.\PHYSICALDRIVE0 becomes
		/// \\\\.\\PHYSICALDRIVE0. value must not be null.
		/// </summary>
		static public string EscapeBackslashes( string value )
		{
			StringBuilder builder = new StringBuilder();
			for( int index = 0; index < value.Length; index++ )
			{
				char character = value[ index ];
				if( character == '"' )
				{
					builder.Append( '\\' );
				}
				builder.Append( character );
				if( character == '\\' )
				{
					builder.Append( '\\' );
				}
			}
			return builder.ToString();
		}

		//========================================
		// Disks
		//========================================
		static public bool ScanDiskDrives( DiskEntry[] drives, ref uint driveCount, DiskEntry[] partitions, ref uint partitionCount )
		{
			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher( "SELECT * FROM Win32_DiskDrive" );
				ManagementObjectCollection found = searcher.Get();
				// Each physical drive takes the next drives slot through a ref local, so its
				// fields are written straight into the array.
				foreach( ManagementObject drive in found )
				{
					string deviceId = drive[ "DeviceID" ].ToString().Trim();
					string caption = drive[ "Caption" ].ToString().Trim();
					// Holds one entry per partition of this drive, filled by ScanDiskPartitions;
					// it has room for 32.
					string[] letters = new string[ 32 ];
					ref DiskEntry entry = ref drives[ (int) driveCount ];
					// Geometry comes from opening the device path itself. If every strategy in
					// TryGetDiskGeometry fails, the whole scan stops with false before driveCount
					// counts this drive.
					if( !TryGetDiskGeometry( deviceId, ref entry.Geometry ) )
					{
						return false;
					}
					entry.Offset = 0L;
					// Size in bytes is BytesPerSector times SectorCount, and captions use decimal
					// units. 250,000,000 bytes gives 250MB, while 500,107,862,016 bytes crosses
					// the 1,000,000,000 threshold and gives 500GB; the WMI caption follows the
					// size.
					long size = (long) entry.Geometry.BytesPerSector * (long) entry.Geometry.SectorCount;
					if( size < 1000000000L )
					{
						entry.Caption = string.Format( "{0}MB {1}", (uint) ( size / 1000L / 1000L ), caption );
					}
					else
					{
						entry.Caption = string.Format( "{0}GB {1}", (uint) ( size / 1000L / 1000L / 1000L ), caption );
					}
					// DevicePath keeps the raw device id for later opens. Label starts as the same
					// id and later gets the drive letters appended.
					entry.DevicePath = deviceId;
					entry.Label = deviceId;
					// driveCount grows before the partitions are scanned, so a drive whose
					// partition scan fails is still counted.
					driveCount++;
					// The device id contains backslashes, which must be escaped before the id is
					// embedded in the partition query.
					string escapedId = EscapeBackslashes( entry.DevicePath );
					uint letterCount = 0;
					if( !ScanDiskPartitions( escapedId, ref entry, partitions, ref partitionCount, letters, ref letterCount ) )
					{
						return false;
					}
					if( letterCount > 0 )
					{
						// Only the filled part of letters is sorted, with the default string
						// comparer. A partition without a logical disk leaves its slot null; the
						// sort places nulls first and Concat treats them as empty.
						Array.Sort<string>( letters, 0, (int) letterCount );
					}
					// The label becomes the device id, a line break, then each letter followed by
					// a space; two letters give the id, a newline, then C: D: with a trailing
					// space.
					entry.Label = string.Concat( entry.Label, "\n" );
					for( uint index = 0; index < letterCount; index++ )
					{
						entry.Label = string.Concat( entry.Label, letters[ (int) index ] );
						entry.Label = string.Concat( entry.Label, " " );
					}
				}
				if( partitionCount > 0 )
				{
					// Partition entries from every drive are sorted together with NameComparer
					// once all drives are read, so their order in the array no longer follows
					// drive order.
					Array.Sort<DiskEntry>( partitions, 0, (int) partitionCount, new NameComparer() );
				}
			}
			catch( Exception )
			{
			}
			return true;
		}

		/// <summary>
		/// Runs a WMI ASSOCIATORS query for the partitions linked to one drive, so deviceId must
		/// already be escaped. Each partition fills the next partitions slot and one letters slot
		/// and advances both counters. A false result comes from ReadDiskPartitionInfo or
		/// ReadLogicalDrives, and entries written so far stay in place.
		/// </summary>
		static public bool ScanDiskPartitions( string deviceId, ref DiskEntry drive, DiskEntry[] partitions, ref uint partitionCount, string[] letters, ref uint letterCount )
		{
			// Doubled braces in the format string produce literal braces around the WMI object
			// path.
			string query = string.Format( "ASSOCIATORS OF {{Win32_DiskDrive.DeviceID=\"{0}\"}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", deviceId );
			ManagementObjectSearcher searcher = new ManagementObjectSearcher( query );
			ManagementObjectCollection found = searcher.Get();
			foreach( ManagementObject partition in found )
			{
				ref DiskEntry entry = ref partitions[ (int) partitionCount ];
				// Geometry, offset, device path and caption are filled first; the partition's own
				// DeviceID is then used to find its logical disks.
				if( !ReadDiskPartitionInfo( partition, ref drive, ref entry ) )
				{
					return false;
				}
				string partitionId = partition[ "DeviceID" ].ToString().Trim();
				partitionCount++;
				if( !ReadLogicalDrives( partitionId, ref entry, ref letters[ (int) letterCount ] ) )
				{
					return false;
				}
				// Partition labels use binary units rounded up. 104,857,600 bytes gives 100MB.
				// 1,610,612,736 bytes is at least 1,073,741,824, so CeilDivideLong gives 2GB. The
				// letter found for this partition goes on the second line of the label.
				long size = (long) entry.Geometry.BytesPerSector * (long) entry.Geometry.SectorCount;
				if( size < 1073741824L )
				{
					entry.Label = string.Format( "{0}MB\n{1}", (uint) CeilDivideLong( size, 1048576L ), letters[ (int) letterCount ] );
				}
				else
				{
					entry.Label = string.Format( "{0}GB\n{1}", (uint) CeilDivideLong( size, 1073741824L ), letters[ (int) letterCount ] );
				}
				letterCount++;
			}
			return true;
		}

		/// <summary>
		/// Copies the drive's geometry so BytesPerSector and the per-track values carry over, then
		/// takes the sector count from NumberOfBlocks; sizes computed later are therefore
		/// NumberOfBlocks times the drive's BytesPerSector. The (uint) cast keeps only the low 32
		/// bits of a larger block count. Returns false when either property is not an unsigned
		/// number.
		/// </summary>
		static public bool ReadDiskPartitionInfo( ManagementObject partition, ref DiskEntry drive, ref DiskEntry entry )
		{
			ulong blockCount = 0, startingOffset = 0;
			if( !TryReadUlongProperty( partition, "StartingOffset", ref startingOffset ) )
			{
				return false;
			}
			entry.Geometry = drive.Geometry;
			// StartingOffset is in bytes, as WMI reports it.
			entry.Offset = (long) startingOffset;
			if( !TryReadUlongProperty( partition, "NumberOfBlocks", ref blockCount ) )
			{
				return false;
			}
			entry.Geometry.SectorCount = (uint) blockCount;
			entry.DevicePath = drive.DevicePath;
			// The caption is read only after both numeric properties have parsed, so a failed
			// partition leaves the previous caption in the slot.
			entry.Caption = partition[ "Caption" ].ToString().Trim();
			return true;
		}

		/// <summary>
		/// Runs a second ASSOCIATORS query for the logical disks on a partition. With several
		/// logical disks, letter ends as the last one returned while every name is appended to
		/// entry.Label; with none, both stay as they were. Always returns true, so query failures
		/// surface only as exceptions.
		/// </summary>
		static public bool ReadLogicalDrives( string partitionId, ref DiskEntry entry, ref string letter )
		{
			string query = string.Format( "ASSOCIATORS OF {{Win32_DiskPartition.DeviceID=\"{0}\"}} WHERE AssocClass = Win32_LogicalDiskToPartition", EscapeBackslashes( partitionId ) );
			ManagementObjectSearcher searcher = new ManagementObjectSearcher( query );
			ManagementObjectCollection found = searcher.Get();
			foreach( ManagementObject logicalDisk in found )
			{
				string name = logicalDisk[ "DeviceID" ].ToString().Trim();
				letter = name;
				entry.Label = string.Concat( entry.Label, name );
			}
			return true;
		}

		/// <summary>
		/// Reads the property through ToString and trims it. Text that ulong.TryParse rejects, such
		/// as a negative or non-numeric value, returns false and leaves value unchanged.
		/// </summary>
		static public bool TryReadUlongProperty( ManagementObject source, string name, ref ulong value )
		{
			ulong parsed;
			string text = source[ name ].ToString().Trim();
			if( !ulong.TryParse( text, out parsed ) )
			{
				return false;
			}
			value = parsed;
			return true;
		}

		/// <summary>
		/// Splits the 64-bit offset into low and high 32-bit halves for MoveFilePointer. high is
		/// passed by ref and comes back holding the high half of the new position. Example:
		/// 0x100000200 gives low 0x200 and high 1.
		/// </summary>
		static public long SeekFile( IntPtr handle, long offset, uint method )
		{
			// The cast to int keeps the bit pattern, so a low half of 0x80000000 or more becomes a
			// negative int with the same bits.
			int low = (int) ( offset & 4294967295L );
			int high = (int) ( offset >> 32 );
			uint result = MoveFilePointer( handle, low, ref high, method );
			// A low half equal to uint.MaxValue is also a valid position, so failure is reported
			// only when the last Win32 error is nonzero as well. -1 is then returned, a value that
			// no real position produces.
			if( result == uint.MaxValue && Marshal.GetLastWin32Error() != 0 )
			{
				return -1L;
			}
			// The high half is reinterpreted as unsigned before shifting so its sign bit does not
			// spread, and the low half is added as an unsigned value.
			return ( (long) (uint) high << 32 ) + result;
		}

		/// <summary>
		/// Seeks with method 0, reads length bytes into buffer, and succeeds only when the read
		/// call succeeds and reports exactly length bytes transferred.
		/// </summary>
		static public bool TryReadSectors( IntPtr handle, long offset, uint length, BufferSpan buffer )
		{
			uint transferred = 0;
			if( SeekFile( handle, offset, 0 ) == -1L )
			{
				return false;
			}
			if( !ReadFileRaw( handle, buffer, length, ref transferred, IntPtr.Zero ) )
			{
				return false;
			}
			return transferred == length;
		}

		/// <summary>
		/// Write-side twin of TryReadSectors: the same seek, then a write that must report every
		/// byte transferred.
		/// </summary>
		static public bool TryWriteSectors( IntPtr handle, long offset, uint length, BufferPosition data )
		{
			uint transferred = 0;
			if( SeekFile( handle, offset, 0 ) == -1L )
			{
				return false;
			}
			if( !WriteFileRaw( handle, data, length, ref transferred, IntPtr.Zero ) )
			{
				return false;
			}
			return transferred == length;
		}

		/// <summary>
		/// Formats the thread's last Win32 error, so it must be called before any other P/Invoke
		/// with SetLastError overwrites that value. The builder has room for 255 characters, and
		/// the FormatSystemMessage result is not checked, so the text is whatever that call wrote.
		/// </summary>
		static public string GetLastErrorMessage()
		{
			int error = Marshal.GetLastWin32Error();
			StringBuilder message = new StringBuilder( 255 );
			FormatSystemMessage( 4096u, IntPtr.Zero, (uint) error, 0, message, message.Capacity, IntPtr.Zero );
			return message.ToString();
		}

		/// <summary>
		/// Opens the device with the access, share and creation values shown, then tries three
		/// strategies in order and keeps the first that succeeds; after a successful open, the
		/// handle is closed before every return.
		/// </summary>
		static public bool TryGetDiskGeometry( string deviceId, ref Geometry geometry )
		{
			IntPtr handle = OpenFile( deviceId, 3221225472u, 0, 0, 3, 0, 0 );
			if( IsInvalidHandle( handle ) )
			{
				return false;
			}
			bool found;
			// SectorCount is cleared first, so the later strategies see either 0 or the count that
			// TryReadDiskGeometryIoctl left behind.
			geometry.SectorCount = 0;
			// A result from TryReadDiskGeometryIoctl is kept unless its sector count equals the
			// value tested here. In that case TryReadDriveGeometryEx runs, sees that count, keeps
			// the track values already read, and replaces only the sector count and sector size.
			if( TryReadDiskGeometryIoctl( handle, deviceId, ref geometry ) && geometry.SectorCount != 268435455u )
			{
				found = true;
			}
			else if( TryReadDriveGeometryEx( handle, deviceId, ref geometry ) )
			{
				found = true;
			}
			else if( TryProbeDriveGeometry( handle, deviceId, ref geometry ) )
			{
				found = true;
			}
			else
			{
				found = false;
			}
			CloseFileHandle( handle );
			return found;
		}

		/// <summary>
		/// Reads geometry through two device control calls. The drive number is the last character
		/// of deviceId, so only ids ending in a digit are handled and the number is 0 to 9. Any
		/// exception in either call becomes false.
		/// </summary>
		static public bool TryReadDiskGeometryIoctl( IntPtr handle, string deviceId, ref Geometry geometry )
		{
			Header version = new Header();
			Frame command = new Frame();
			Block output = new Block();
			Record record = default( Record );
			Flags registers = default( Flags );
			uint returned = 0;
			bool succeeded;
			try
			{
				// The first control call only fills version; its DeviceMap bits are used below to
				// pick the operation for this drive.
				BufferSpan versionBuffer = Header.ToSpan( Header.Wrap( version ) );
				BufferPosition empty = BufferPosition.CastFromValue( null );
				succeeded = DeviceIoControlRaw( handle, 475264u, empty, 0, versionBuffer, Header.Size(), ref returned, IntPtr.Zero );
			}
			catch( Exception )
			{
				succeeded = false;
			}
			// A failed or throwing version request ends here, before the device id is examined.
			if( !succeeded )
			{
				return false;
			}
			char last = deviceId[ deviceId.Length - 1 ];
			if( '0' > last || last > '9' )
			{
				return false;
			}
			byte drive = (byte) ( last - '0' );
			// The command asks for a 512-byte buffer. In the registers, SectorCount and
			// SectorNumber are set to 1 and both cylinder bytes to 0.
			command.BufferSize = 512u;
			// The registers view is fetched from command; the stores go into the command sent
			// below.
			command.GetFlags( ref registers );
			registers.Features = 0;
			registers.SectorCount = 1;
			registers.SectorNumber = 1;
			registers.CylinderLow = 0;
			registers.CylinderHigh = 0;
			// The drive's low bit becomes bit 4 of DriveHead on top of a fixed 160, so drive 0
			// gives 160 and drive 1 gives 176; drives 2 and 3 repeat those two values.
			registers.DriveHead = (byte) ( ( drive & 1 ) << 4 | 160 );
			int operation;
			// Bit 4 of DeviceMap, after shifting by the drive number, selects between the two
			// operation codes; the drive number is not range-checked against DeviceMap.
			if( ( ( version.DeviceMap >> drive ) & 16 ) != 0 )
			{
				operation = 161;
			}
			else
			{
				operation = 236;
			}
			registers.Command = (byte) operation;
			// DriveNumber carries the full 0-9 number, while DriveHead uses only its low bit.
			command.DriveNumber = drive;
			try
			{
				BufferSpan outputBuffer = Block.ToSpan( Block.Wrap( output ) );
				BufferPosition input = Frame.ToPosition( Frame.Wrap( command ) );
				// The second call sends the command frame and receives the output block; a
				// throwing wrapper or a failed call gives false.
				succeeded = DeviceIoControlRaw( handle, 508040u, input, Frame.Size(), outputBuffer, Block.Size(), ref returned, IntPtr.Zero );
			}
			catch( Exception )
			{
				succeeded = false;
			}
			if( !succeeded )
			{
				return false;
			}
			output.GetRecord( ref record );
			// The record's Tail is wrapped as a RecordSet, whose segment supplies the sector
			// count, head count and sectors per track directly.
			RecordSet identify = RecordSet.FromStorage( record.Tail );
			geometry.SectorCount = identify.GetSegment().TotalSectors;
			geometry.TracksPerCylinder = identify.GetSegment().NumberOfHeads;
			geometry.SectorsPerTrack = identify.GetSegment().SectorsPerTrack;
			// A zero sector size in that data falls back to 512 bytes.
			if( identify.GetSegment().BytesPerSector == 0 )
			{
				geometry.BytesPerSector = 512u;
			}
			else
			{
				geometry.BytesPerSector = identify.GetSegment().BytesPerSector;
			}
			return true;
		}

		/// <summary>
		/// Reads extended geometry into an Envelope. The sector size comes from its embedded
		/// geometry summary, and the sector count is its stamp value divided by that size,
		/// truncated to uint; for example 500,107,862,016 with 512-byte sectors gives 976,773,168.
		/// </summary>
		static public bool TryReadDriveGeometryEx( IntPtr handle, string deviceId, ref Geometry geometry )
		{
			Envelope info = new Envelope();
			Stamp length = default( Stamp );
			Summary summary = default( Summary );
			BufferSpan output = Envelope.ToSpan( Envelope.Wrap( info ) );
			BufferPosition empty = BufferPosition.CastFromValue( null );
			uint returned = 0;
			if( !DeviceIoControlRaw( handle, 458912u, empty, 0, output, Envelope.Size(), ref returned, IntPtr.Zero ) )
			{
				return false;
			}
			info.GetSummary( ref summary );
			PointerHandle diskGeometry = PointerHandle.FromSlot( Summary.Wrap( summary ) );
			// The per-track values are copied only when the sector count left by the earlier
			// strategy differs from the value tested here; otherwise the earlier values stay.
			if( geometry.SectorCount != 268435455u )
			{
				geometry.TracksPerCylinder = diskGeometry.GetSlot().TracksPerCylinder;
				geometry.SectorsPerTrack = diskGeometry.GetSlot().SectorsPerTrack;
			}
			info.GetStamp( ref length );
			geometry.SectorCount = (uint) ( length.Value / diskGeometry.GetSlot().BytesPerSector );
			geometry.BytesPerSector = diskGeometry.GetSlot().BytesPerSector;
			return true;
		}

		/// <summary>
		/// Reads basic geometry, then finds the real end of the disk by reading past the last
		/// reported cylinder. The last sector of the reported cylinders must be readable, and the
		/// first unreadable sector after it, within two more cylinders, becomes SectorCount. If
		/// every probed read succeeds, false is returned and geometry is left unchanged.
		/// </summary>
		static public bool TryProbeDriveGeometry( IntPtr handle, string deviceId, ref Geometry geometry )
		{
			Stamp cylinders = default( Stamp );
			uint returned = 0;
			Summary diskGeometry = new Summary();
			BufferSpan sector = new BufferSpan( 512u );
			BufferSpan output = Summary.ToSpan( Summary.Wrap( diskGeometry ) );
			BufferPosition empty = BufferPosition.CastFromValue( null );
			if( !DeviceIoControlRaw( handle, 458752u, empty, 0, output, Summary.Size(), ref returned, IntPtr.Zero ) )
			{
				return false;
			}
			// For example, 255 tracks per cylinder and 63 sectors per track give 16,065 sectors
			// per cylinder, and with 1,000 cylinders the last reported sector is 16,064,999.
			long sectorsPerCylinder = diskGeometry.TracksPerCylinder * diskGeometry.SectorsPerTrack;
			diskGeometry.GetStamp( ref cylinders );
			long lastSector = sectorsPerCylinder * (long) cylinders.Value - 1L;
			if( !TryReadSectors( handle, lastSector * diskGeometry.BytesPerSector, 512u, sector ) )
			{
				return false;
			}
			// In that example the probe covers indexes 16,065,000 to 16,097,128 with one 512-byte
			// read each, at byte offsets computed from the reported sector size.
			for( long index = lastSector + 1L; index < lastSector + sectorsPerCylinder * 2L; index++ )
			{
				if( !TryReadSectors( handle, index * diskGeometry.BytesPerSector, 512u, sector ) )
				{
					// The failing index is the sector count, since it is one past the last sector
					// that could be read.
					geometry.SectorCount = (uint) index;
					geometry.TracksPerCylinder = diskGeometry.TracksPerCylinder;
					geometry.SectorsPerTrack = diskGeometry.SectorsPerTrack;
					geometry.BytesPerSector = diskGeometry.BytesPerSector;
					return true;
				}
			}
			return false;
		}

		//========================================
		// Delegate tables
		//========================================
		static public EventBinding CreateEnumerationContext()
		{
			return new EventBinding();
		}

		static public void ReleaseEnumerationContext( EventBinding binding )
		{
		}

		static public void ResetEnumerationContext( EventBinding binding )
		{
		}

		static public int InvokeGetSize( EventBinding binding, ExtendedEventBinding table )
		{
			return -216;
		}

		/// <summary>
		/// The delegate receives Target, first, second and the buffer boxed by SpanToObjects as a
		/// byte array plus offset. buffer must be backed by a ByteArrayBuffer, and Read must return
		/// a boxed int.
		/// </summary>
		static public int InvokeRead( EventBinding binding, uint first, uint second, BufferSpan buffer )
		{
			object[] arguments = new object[ 4 ];
			arguments[ 0 ] = binding.Target;
			arguments[ 1 ] = first;
			arguments[ 2 ] = second;
			arguments[ 3 ] = SpanToObjects( buffer );
			return (int) binding.Read.DynamicInvoke( arguments );
		}

		/// <summary>
		/// The flag travels in a one-element byte array so the delegate can change it, and that
		/// element is copied back to flag after the call. data is boxed by PositionToObjects and
		/// must likewise be backed by a byte array.
		/// </summary>
		static public int InvokeReadWithFlag( EventBinding binding, uint first, uint second, ref byte flag, BufferPosition data )
		{
			byte[] flagBox = new byte[ 1 ];
			flagBox[ 0 ] = flag;
			object[] arguments = new object[ 5 ];
			arguments[ 0 ] = binding.Target;
			arguments[ 1 ] = first;
			arguments[ 2 ] = second;
			arguments[ 3 ] = flagBox;
			arguments[ 4 ] = PositionToObjects( data );
			int result = (int) binding.Read.DynamicInvoke( arguments );
			flag = flagBox[ 0 ];
			return result;
		}

		/// <summary>
		/// Expects values laid out as target, Read delegate, RemoveHandler delegate. A null or
		/// empty array, or a null target, gives null and leaves binding untouched. With a target
		/// present, fewer than three elements or entries that are not delegates throw.
		/// </summary>
		static public EventBinding UnpackDelegates( object[] values, EventBinding binding )
		{
			if( values == null || values.Length == 0 || values[ 0 ] == null )
			{
				return null;
			}
			binding.Target = values[ 0 ];
			binding.Read = (Delegate) values[ 1 ];
			binding.RemoveHandler = (Delegate) values[ 2 ];
			return binding;
		}

		static public ExtendedEventBinding CreateCallbackTable()
		{
			return new ExtendedEventBinding();
		}

		/// <summary>
		/// Passes the four geometry fields to GetGeometry in a uint array (sector count, tracks per
		/// cylinder, sectors per track, bytes per sector) and copies the array back afterwards. The
		/// delegate reports geometry by overwriting elements, and elements it leaves alone keep
		/// their input values.
		/// </summary>
		static public void InvokeGetGeometry( ExtendedEventBinding table, ref Geometry geometry )
		{
			uint[] values = new uint[ 4 ];
			values[ 0 ] = geometry.SectorCount;
			values[ 1 ] = geometry.TracksPerCylinder;
			values[ 2 ] = geometry.SectorsPerTrack;
			values[ 3 ] = geometry.BytesPerSector;
			object[] arguments = new object[ 2 ];
			arguments[ 0 ] = table.Target;
			arguments[ 1 ] = values;
			// The delegate's return value is discarded; only the array contents matter.
			table.GetGeometry.DynamicInvoke( arguments );
			geometry.SectorCount = values[ 0 ];
			geometry.TracksPerCylinder = values[ 1 ];
			geometry.SectorsPerTrack = values[ 2 ];
			geometry.BytesPerSector = values[ 3 ];
		}

		/// <summary>
		/// Target, offset and length are passed boxed, so ReadSectors must accept a long offset and
		/// a uint length. buffer is boxed as a byte array plus offset and must be backed by a byte
		/// array.
		/// </summary>
		static public int InvokeReadSectors( ExtendedEventBinding table, long offset, uint length, BufferSpan buffer )
		{
			object[] arguments = new object[ 4 ];
			arguments[ 0 ] = table.Target;
			arguments[ 1 ] = offset;
			arguments[ 2 ] = length;
			arguments[ 3 ] = SpanToObjects( buffer );
			return (int) table.ReadSectors.DynamicInvoke( arguments );
		}

		/// <summary>
		/// state must be an ObjectDescriptor. Capacity serves as a running total increased by
		/// amount. The Header delegate is then called with Flags, Length and Target, and its byte
		/// result is returned; the updated total itself is not passed.
		/// </summary>
		static public byte AdvanceProgress( uint amount, object state )
		{
			ObjectDescriptor descriptor = (ObjectDescriptor) state;
			descriptor.Capacity += amount;
			return descriptor.Header.Invoke( descriptor.Flags, descriptor.Length, descriptor.Target );
		}

		/// <summary>
		/// The callback binds AdvanceProgress, so whoever invokes it must pass an ObjectDescriptor
		/// as the state argument.
		/// </summary>
		static public Callback CreateProgressCallback()
		{
			return new Callback( AdvanceProgress );
		}

		/// <summary>
		/// Calls Copy with seven arguments: the table's Target, the source binding's Target (or
		/// null when source is null), the two numbers, the flag box, the progress callback and its
		/// state. flag round-trips through a one-element array as in InvokeReadWithFlag, and Copy
		/// must return a boxed int.
		/// </summary>
		static public int InvokeCopy( ExtendedEventBinding table, EventBinding source, uint first, uint second, ref byte flag, Callback progress, object state )
		{
			byte[] flagBox = new byte[ 1 ];
			flagBox[ 0 ] = flag;
			object[] arguments = new object[ 7 ];
			arguments[ 0 ] = table.Target;
			arguments[ 1 ] = source == null ? null : source.Target;
			arguments[ 2 ] = first;
			arguments[ 3 ] = second;
			arguments[ 4 ] = flagBox;
			arguments[ 5 ] = progress;
			arguments[ 6 ] = state;
			int result = (int) table.Copy.DynamicInvoke( arguments );
			flag = flagBox[ 0 ];
			return result;
		}

		/// <summary>
		/// Expects target, GetGeometry, ReadSectors and Copy in that order. A null array, an empty
		/// array or a null target gives null; with a target present, four elements are needed.
		/// </summary>
		static public ExtendedEventBinding UnpackCallbackTable( object[] values, ExtendedEventBinding table )
		{
			if( values == null || values.Length == 0 || values[ 0 ] == null )
			{
				return null;
			}
			table.Target = values[ 0 ];
			table.GetGeometry = (Delegate) values[ 1 ];
			table.ReadSectors = (Delegate) values[ 2 ];
			table.Copy = (Delegate) values[ 3 ];
			return table;
		}

		//========================================
		// Block walkers
		//========================================
		static public void InitBlockWalker( ref BlockWalker64 walker, uint blockSize, ulong start, ulong total )
		{
			walker.BlockSize = blockSize;
			walker.StartPosition = start;
			walker.TotalLength = total;
			walker.BlockIndex = (uint) ( walker.StartPosition / walker.BlockSize );
			walker.BlockOffset = (uint) ( walker.StartPosition % walker.BlockSize );
			walker.ChunkLength = walker.BlockSize - walker.BlockOffset;
			// A range that ends inside its first block is clipped: start 1,000 and total 10 give a
			// single 10-byte chunk.
			if( walker.ChunkLength > walker.TotalLength )
			{
				walker.ChunkLength = (uint) walker.TotalLength;
			}
			walker.Remaining = walker.TotalLength;
		}

		static public byte HasMoreBlocks( ref BlockWalker64 walker )
		{
			// Remaining is unsigned, so the <= 0 test is true only at zero.
			return walker.Remaining <= 0ul ? (byte) 0 : (byte) 1;
		}

		/// <summary>
		/// After the first chunk, every chunk starts on a block boundary. In the example the chunks
		/// are 24, 512, 512, 512 and 440 bytes, after which Remaining is 0, and ChunkLength is then
		/// 0 too.
		/// </summary>
		static public void NextBlock( ref BlockWalker64 walker )
		{
			walker.Remaining -= walker.ChunkLength;
			walker.BlockIndex++;
			walker.BlockOffset = 0;
			if( walker.Remaining > walker.BlockSize )
			{
				walker.ChunkLength = walker.BlockSize;
			}
			else
			{
				walker.ChunkLength = (uint) walker.Remaining;
			}
		}

		static public ulong GetBytePosition( ref BlockWalker64 walker )
		{
			// Byte position of the current chunk, computed in 64 bits: 1 × 512 + 488 = 1,000 for
			// the example's first chunk, then 1,024, 1,536 and so on.
			return (ulong) walker.BlockSize * (ulong) walker.BlockIndex + walker.BlockOffset;
		}

		/// <summary>
		/// 32-bit counterpart of InitBlockWalker with the same fields and arithmetic, so positions
		/// and lengths must fit in uint.
		/// </summary>
		static public void InitSectorWalker( ref BlockWalker32 walker, uint blockSize, uint start, uint total )
		{
			walker.BlockSize = blockSize;
			walker.StartPosition = start;
			walker.TotalLength = total;
			walker.BlockIndex = walker.StartPosition / walker.BlockSize;
			walker.BlockOffset = walker.StartPosition % walker.BlockSize;
			walker.ChunkLength = walker.BlockSize - walker.BlockOffset;
			if( walker.ChunkLength > walker.TotalLength )
			{
				walker.ChunkLength = walker.TotalLength;
			}
			walker.Remaining = walker.TotalLength;
		}

		static public byte HasMoreSectors( ref BlockWalker32 walker )
		{
			return walker.Remaining <= 0u ? (byte) 0 : (byte) 1;
		}

		/// <summary>
		/// Same stepping as NextBlock, on the 32-bit walker.
		/// </summary>
		static public void NextSector( ref BlockWalker32 walker )
		{
			walker.Remaining -= walker.ChunkLength;
			walker.BlockIndex++;
			walker.BlockOffset = 0;
			if( walker.Remaining > walker.BlockSize )
			{
				walker.ChunkLength = walker.BlockSize;
			}
			else
			{
				walker.ChunkLength = walker.Remaining;
			}
		}

		static public uint GetSectorPosition( ref BlockWalker32 walker )
		{
			// Computed in 32 bits, so BlockSize × BlockIndex + BlockOffset must stay below 2^32
			// for the result to be exact.
			return walker.BlockSize * walker.BlockIndex + walker.BlockOffset;
		}

		/// <summary>
		/// Splits total bytes, starting at position 0, into chunks of chunkSize with no alignment;
		/// chunkSize 4,096 and total 10,000 give chunks of 4,096, 4,096 and 1,808 at positions 0,
		/// 4,096 and 8,192. A total of 0 gives a zero-length chunk, and HasMoreChunks returns 0 at
		/// once.
		/// </summary>
		static public void InitChunkWalker( ref ChunkWalker64 walker, uint chunkSize, ulong total )
		{
			walker.ChunkIndex = 0;
			walker.Position = 0;
			walker.TotalLength = total;
			walker.Remaining = total;
			walker.ChunkSize = chunkSize;
			if( walker.Remaining > walker.ChunkSize )
			{
				walker.ChunkLength = walker.ChunkSize;
			}
			else
			{
				walker.ChunkLength = (uint) walker.Remaining;
			}
		}

		static public byte HasMoreChunks( ref ChunkWalker64 walker )
		{
			return walker.Remaining <= 0ul ? (byte) 0 : (byte) 1;
		}

		static public void NextChunk( ref ChunkWalker64 walker )
		{
			// Position grows by the chunk just handled as Remaining shrinks by it, so Position +
			// Remaining stays equal to TotalLength.
			walker.Position += walker.ChunkLength;
			walker.Remaining -= walker.ChunkLength;
			walker.ChunkIndex++;
			if( walker.Remaining > walker.ChunkSize )
			{
				walker.ChunkLength = walker.ChunkSize;
			}
			else
			{
				walker.ChunkLength = (uint) walker.Remaining;
			}
		}

		/// <summary>
		/// 32-bit counterpart of InitChunkWalker; AdvanceCursor and CursorHasMore behave like
		/// NextChunk and HasMoreChunks.
		/// </summary>
		static public void InitCursor( ref Cursor cursor, uint chunkSize, uint total )
		{
			cursor.ChunkIndex = 0;
			cursor.Position = 0;
			cursor.TotalLength = total;
			cursor.Remaining = total;
			cursor.ChunkSize = chunkSize;
			if( cursor.Remaining > cursor.ChunkSize )
			{
				cursor.ChunkLength = cursor.ChunkSize;
			}
			else
			{
				cursor.ChunkLength = cursor.Remaining;
			}
		}

		static public byte CursorHasMore( ref Cursor cursor )
		{
			return cursor.Remaining <= 0u ? (byte) 0 : (byte) 1;
		}

		static public void AdvanceCursor( ref Cursor cursor )
		{
			cursor.Position += cursor.ChunkLength;
			cursor.Remaining -= cursor.ChunkLength;
			cursor.ChunkIndex++;
			if( cursor.Remaining > cursor.ChunkSize )
			{
				cursor.ChunkLength = cursor.ChunkSize;
			}
			else
			{
				cursor.ChunkLength = cursor.Remaining;
			}
		}

		//========================================
		// Bits and casts
		//========================================
		static public byte GetBitLsb( uint bit, BufferPosition data )
		{
			// Bit 0 is the least significant bit of byte 0, so bit 10 reads byte 1 with mask 0x04.
			uint index = bit / 8;
			uint shift = bit % 8;
			byte mask = (byte) ( 1 << (int) shift );
			return ( data[ (int) index ] & mask ) == 0 ? (byte) 0 : (byte) 1;
		}

		static public byte GetBitMsb( uint bit, BufferPosition data )
		{
			// Bit 0 is the most significant bit of byte 0, so bit 10 reads byte 1 with shift 5 and
			// mask 0x20.
			uint index = bit / 8;
			uint shift = 7 - bit % 8;
			byte mask = (byte) ( 1 << (int) shift );
			return ( data[ (int) index ] & mask ) == 0 ? (byte) 0 : (byte) 1;
		}

		static public byte LowByte16( ushort value )
		{
			return (byte) ( value & 0xFF );
		}

		static public byte HighByte16( ushort value )
		{
			return (byte) ( value >> 8 );
		}

		static public ushort MakeUInt16( byte low, byte high )
		{
			return (ushort) ( ( (uint) high << 8 ) + low );
		}

		static public byte Byte0Of32( uint value )
		{
			return (byte) ( value & 0xFF );
		}

		static public byte Byte1Of32( uint value )
		{
			return (byte) ( ( value >> 8 ) & 0xFF );
		}

		static public byte Byte2Of32( uint value )
		{
			return (byte) ( ( value >> 16 ) & 0xFF );
		}

		static public byte Byte3Of32( uint value )
		{
			return (byte) ( ( value >> 24 ) & 0xFF );
		}

		static public ushort Low16Of32( uint value )
		{
			return (ushort) ( value & 0xFFFF );
		}

		static public ushort Middle16Of32( uint value )
		{
			// Takes bits 8 through 23, overlapping both neighbouring bytes: 0x11223344 gives
			// 0x2233.
			return (ushort) ( ( value >> 8 ) & 0xFFFF );
		}

		static public ushort High16Of32( uint value )
		{
			return (ushort) ( value >> 16 );
		}

		static public uint MakeUInt32( ushort low, ushort high )
		{
			return ( (uint) high << 16 ) + low;
		}

		static public uint MakeUInt32From3( byte low, ushort middle, byte high )
		{
			// Inverse of Byte0Of32, Middle16Of32 and Byte3Of32: (0x44, 0x2233, 0x11) gives
			// 0x11223344.
			return low + ( (uint) middle << 8 ) + ( (uint) high << 24 );
		}

		static public byte Byte0Of64( ulong value )
		{
			return (byte) ( value & 0xFF );
		}

		static public byte Byte1Of64( ulong value )
		{
			return (byte) ( ( value >> 8 ) & 0xFF );
		}

		static public byte Byte2Of64( ulong value )
		{
			return (byte) ( ( value >> 16 ) & 0xFF );
		}

		static public byte Byte3Of64( ulong value )
		{
			return (byte) ( ( value >> 24 ) & 0xFF );
		}

		static public byte Byte4Of64( ulong value )
		{
			return (byte) ( ( value >> 32 ) & 0xFF );
		}

		static public byte Byte5Of64( ulong value )
		{
			return (byte) ( ( value >> 40 ) & 0xFF );
		}

		static public byte Byte6Of64( ulong value )
		{
			return (byte) ( ( value >> 48 ) & 0xFF );
		}

		static public byte Byte7Of64( ulong value )
		{
			return (byte) ( ( value >> 56 ) & 0xFF );
		}

		static public ushort Bits0Of64( ulong value )
		{
			return (ushort) ( value & 0xFFFF );
		}

		static public ushort Bits8Of64( ulong value )
		{
			// Each BitsNOf64 helper returns the 16 bits starting at bit N, so neighbouring windows
			// overlap by 8 bits; Bits8Of64 of 0xAABBCC is 0xAABB.
			return (ushort) ( ( value >> 8 ) & 0xFFFF );
		}

		static public ushort Bits16Of64( ulong value )
		{
			return (ushort) ( ( value >> 16 ) & 0xFFFF );
		}

		static public ushort Bits24Of64( ulong value )
		{
			return (ushort) ( ( value >> 24 ) & 0xFFFF );
		}

		static public ushort Bits32Of64( ulong value )
		{
			return (ushort) ( ( value >> 32 ) & 0xFFFF );
		}

		static public ushort Bits40Of64( ulong value )
		{
			return (ushort) ( ( value >> 40 ) & 0xFFFF );
		}

		static public ushort Bits48Of64( ulong value )
		{
			return (ushort) ( ( value >> 48 ) & 0xFFFF );
		}

		static public ulong MakeUInt64( ushort word0, ushort word1, ushort word2, ushort word3 )
		{
			// word0 fills bits 0-15 and word3 bits 48-63, so (0x4444, 0x3333, 0x2222, 0x1111)
			// gives 0x1111222233334444.
			return
				( (ulong) word3 << 48 ) +
				( (ulong) word2 << 32 ) +
				( (ulong) word1 << 16 ) +
				(ulong) word0;
		}

		static public ulong MakeUInt64From5( byte low, ushort word1, ushort word2, ushort word3, byte high )
		{
			// Reassembles the pieces from Byte0Of64, Bits8Of64, Bits24Of64, Bits40Of64 and
			// Byte7Of64. These are 8 + 16 + 16 + 16 + 8 bits at shifts 0, 8, 24, 40 and 56, which
			// tile all 64 bits without overlap.
			return
				( (ulong) high << 56 ) +
				( (ulong) word3 << 40 ) +
				( (ulong) word2 << 24 ) +
				( (ulong) word1 <<  8 ) +
				(ulong) low;
		}

		static public void CopyFieldValues( object source, object target )
		{
			// Type.GetFields returns every public field of the source's runtime type, static ones
			// included, so target must be a type that has those fields, such as the same type or a
			// subclass. A boxed struct target changes only inside the box.
			System.Reflection.FieldInfo[] fields = source.GetType().GetFields();
			for( int index = 0; index < fields.Length; index++ )
			{
				System.Reflection.FieldInfo field = fields[ index ];
				field.SetValue( target, field.GetValue( source ) );
			}
		}

		//========================================
		// Reading integers from bytes
		//========================================
		static public ushort ReadUInt16LittleEndian( BufferPosition data )
		{
			// data[0] is the low byte, so bytes 34 12 read as 0x1234.
			return (ushort) ( data[ 0 ] + ( (uint) data[ 1 ] << 8 ) );
		}

		static public ushort ReadUInt16BigEndian( BufferPosition data )
		{
			// data[0] is the high byte, so bytes 12 34 read as 0x1234.
			return (ushort) ( data[ 1 ] + ( (uint) data[ 0 ] << 8 ) );
		}

		static public ushort ReadUInt16Default( BufferPosition data )
		{
			return ReadUInt16LittleEndian( data );
		}

		static public uint ReadUInt32BigEndian2( BufferPosition data )
		{
			uint value = 0;
			for( uint index = 0; index < 4; index++ )
			{
				// Each step shifts the total left by one byte and adds the next byte, so data[0]
				// ends up highest: 12 34 56 78 reads as 0x12345678.
				value <<= 8;
				value += data[ (int) index ];
			}
			return value;
		}

		static public uint ReadUInt32LittleEndian( BufferPosition data )
		{
			uint value = 0;
			for( uint index = 0; index < 4; index++ )
			{
				value <<= 8;
				// Walks from data[3] down to data[0], so data[0] ends up lowest: 78 56 34 12 reads
				// as 0x12345678.
				value += data[ 3 - (int) index ];
			}
			return value;
		}

		static public uint ReadUInt32BigEndian( BufferPosition data )
		{
			return ReadUInt32BigEndian2( data );
		}

		static public ulong ReadUInt64BigEndian( BufferPosition data )
		{
			ulong value = 0;
			for( uint index = 0; index < 8; index++ )
			{
				value <<= 8;
				// Byte 0 ends up highest, so bytes are read in the order of their position.
				value += data[ (int) index ];
			}
			return value;
		}

		static public ulong ReadUInt64LittleEndian2( BufferPosition data )
		{
			ulong value = 0;
			for( uint index = 0; index < 8; index++ )
			{
				value <<= 8;
				// Walks from data[7] down to data[0], so the first byte ends up least significant.
				value += data[ 7 - (int) index ];
			}
			return value;
		}

		static public ulong ReadUInt64LittleEndian( BufferPosition data )
		{
			return ReadUInt64LittleEndian2( data );
		}

		static public void WriteUInt16Default( ushort value, BufferSpan buffer )
		{
			// Default writes go through the little-endian writers, matching ReadUInt16Default,
			// which reads little-endian.
			WriteUInt16LittleEndian( value, buffer );
		}

		static public void WriteUInt32Default( uint value, BufferSpan buffer )
		{
			WriteUInt32LittleEndian( value, buffer );
		}

		static public void WriteUInt64Default( ulong value, BufferSpan buffer )
		{
			WriteUInt64LittleEndian( value, buffer );
		}

		//========================================
		// Boxing of buffers
		//========================================
		static public BufferPosition PositionFromObjects( object[] values )
		{
			// Inverse of PositionToObjects: values[0] must be a byte[] and values[1] a boxed int
			// offset. The result views the array through a ByteArrayBuffer starting at that
			// offset.
			byte[] bytes = (byte[]) values[ 0 ];
			int offset = (int) values[ 1 ];
			ReadableBuffer storage = new ByteArrayBuffer( bytes );
			return new BufferPosition( storage, offset );
		}

		static public object[] PositionToObjects( BufferPosition position )
		{
			// position must be backed by a ByteArrayBuffer; otherwise the as-cast yields null and
			// the AsArray call throws NullReferenceException.
			ByteArrayBuffer storage = position.Storage as ByteArrayBuffer;
			byte[] bytes = storage.AsArray() as byte[];
			object[] values = new object[ 2 ];
			values[ 0 ] = bytes;
			values[ 1 ] = position.Offset;
			return values;
		}

		static public BufferSpan SpanFromObjects( object[] values )
		{
			// Writable counterpart of PositionFromObjects, with the same two-element layout.
			byte[] bytes = (byte[]) values[ 0 ];
			int offset = (int) values[ 1 ];
			WritableBuffer storage = new ByteArrayBuffer( bytes );
			return new BufferSpan( storage, offset );
		}

		static public object[] SpanToObjects( BufferSpan span )
		{
			// Same layout, and the span's Buffer must likewise be a ByteArrayBuffer.
			ByteArrayBuffer storage = span.Buffer as ByteArrayBuffer;
			byte[] bytes = storage.AsArray() as byte[];
			object[] values = new object[ 2 ];
			values[ 0 ] = bytes;
			values[ 1 ] = span.Offset;
			return values;
		}

		//========================================
		// Misc
		//========================================
		static public byte IsAllZero( BufferPosition data, uint length )
		{
			// A length of 0 checks nothing and returns 1.
			for( uint index = 0; index < length; index++ )
			{
				if( data[ (int) index ] != 0 )
				{
					return 0;
				}
			}
			return 1;
		}

		static public long CeilDivideLong( long value, long divisor )
		{
			// Adding divisor - 1 before dividing rounds any remainder up: 1,610,612,736 over
			// 1,073,741,824 gives 2, and exactly 1,073,741,824 gives 1. value must be
			// non-negative, divisor positive, and value + divisor - 1 must fit in a long.
			return ( value + ( divisor - 1 ) ) / divisor;
		}

		static public uint CeilDivideUInt( uint value, uint divisor )
		{
			// Same rounding in uint, so value + divisor - 1 must stay below 2^32.
			return ( value + ( divisor - 1 ) ) / divisor;
		}

		static public byte IsPowerOfTwo( uint value )
		{
			// Subtracting 1 clears the lowest set bit and sets the bits below it, so the AND is
			// zero only when at most one bit is set. 8 & 7 = 0 gives 1, 12 & 11 = 8 gives 0, and
			// zero also gives 1.
			return ( value & ( value - 1 ) ) != 0 ? (byte) 0 : (byte) 1;
		}

		static public void CopyUInt64Aligned( RawUInt64Cursor source, UInt64Cursor target, uint count )
		{
		}

		static public void CopyUInt64Unaligned( RawUInt64Cursor source, UInt64Cursor target, uint count )
		{
		}

		static public void CopyUInt64( RawUInt64Cursor source, UInt64Cursor target, uint count )
		{
			CopyUInt64Core( source, target, count );
		}

		static public void CopyUInt32Aligned( RawUInt32Cursor source, UInt32Cursor target, uint count )
		{
		}

		static public void CopyUInt32Unaligned( RawUInt32Cursor source, UInt32Cursor target, uint count )
		{
		}

		static public void CopyUInt32( RawUInt32Cursor source, UInt32Cursor target, uint count )
		{
			CopyUInt32Core( source, target, count );
		}

		static public void CopyUInt16Aligned( RawUInt16Cursor source, ArrayCursor target, uint count )
		{
		}

		static public void CopyUInt16Unaligned( RawUInt16Cursor source, ArrayCursor target, uint count )
		{
		}

		static public void CopyUInt16( RawUInt16Cursor source, ArrayCursor target, uint count )
		{
			CopyUInt16Core( source, target, count );
		}

		static public byte CombinePathsToBuffer( BufferPosition first, BufferPosition second, BufferSpan buffer, uint size )
		{
			return CombinePathsToBufferWithCodePage( first, second, buffer, size, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Measures both terminated inputs in codePage, then sets an output writer over the
		/// caller's buffer and a work writer over a fresh buffer, both with capacity size.
		/// CombinePathsWithCodePage builds the result using the work buffer as scratch. Returns 0
		/// when allocation yields null, and otherwise whatever the combine step returns.
		/// </summary>
		static public byte CombinePathsToBufferWithCodePage( BufferPosition first, BufferPosition second, BufferSpan buffer, uint size, uint codePage )
		{
			EncodedText firstText = default( EncodedText );
			EncodedText secondText = default( EncodedText );
			TextBuffer output = default( TextBuffer );
			TextBuffer work = default( TextBuffer );
			BufferSpan workBuffer = AllocateBuffer( size );
			if( BufferSpan.AreEqual( workBuffer, null ) )
			{
				return 0;
			}
			InitSegment( ref firstText, first, codePage );
			InitSegment( ref secondText, second, codePage );
			InitWriter( ref output, buffer, 0, size );
			InitWriter( ref work, workBuffer, 0, size );
			byte result = CombinePathsWithCodePage( ref firstText, ref secondText, ref work, ref output, codePage );
			ReleaseBuffer( workBuffer );
			return result;
		}

		//========================================
		// Holder
		//========================================
		static public void ResetHolder( Holder holder )
		{
			// Drops the reference without calling ReleaseObject; ClearHolder releases first and
			// then resets.
			holder.Slot = ObjectCursor.FromBoxed( null );
			holder.Count = 0;
			holder.Capacity = 0;
		}

		/// <summary>
		/// Guarantees room for required items. The first allocation takes required but at least 16.
		/// Later growth doubles Capacity until it reaches required, so 16 with required 40 grows to
		/// 32 and then 64. Returns 1 at once when required already fits.
		/// </summary>
		static public byte EnsureCapacity( Holder holder, uint required )
		{
			uint capacity;
			if( ObjectCursor.SameAs( holder.Slot, null ) )
			{
				capacity = required;
				if( capacity < 16 )
				{
					capacity = 16;
				}
				ObjectCursor created = new ObjectCursor( new object[ (int) capacity ], 0 );
				if( ObjectCursor.SameAs( created, null ) )
				{
					return 0;
				}
				holder.Slot = created;
				holder.Capacity = capacity;
				return 1;
			}
			if( required <= holder.Capacity )
			{
				return 1;
			}
			capacity = holder.Capacity;
			while( capacity < required )
			{
				capacity *= 2;
			}
			ObjectCursor grown = new ObjectCursor( new object[ (int) capacity ], 0 );
			if( ObjectCursor.SameAs( grown, null ) )
			{
				return 0;
			}
			// Only the first Count items are live, so only they are copied into the larger array.
			for( uint index = 0; index < holder.Count; index++ )
			{
				// Copies through each cursor's Index, so both arrays may start at a nonzero base.
				grown.Items[ grown.Index + (int) index ] = holder.Slot.Items[ holder.Slot.Index + (int) index ];
			}
			ReleaseObject( holder.Slot );
			holder.Slot = grown;
			holder.Capacity = capacity;
			return 1;
		}

		static public void ClearHolder( Holder holder )
		{
			if( ObjectCursor.NotSameAs( holder.Slot, null ) )
			{
				ReleaseObject( holder.Slot );
			}
			ResetHolder( holder );
		}

		static public uint GetCount( Holder holder )
		{
			return holder.Count;
		}

		static public object GetItem( Holder holder, uint index )
		{
			// Nothing is checked against Count: an index at or past Count but below Capacity reads
			// an unused slot, and an index past the array throws.
			return holder.Slot.Items[ holder.Slot.Index + (int) index ];
		}

		static public void SetItem( Holder holder, uint index, object value )
		{
			holder.Slot.Items[ holder.Slot.Index + (int) index ] = value;
		}

		static public byte AddItem( Holder holder, object value )
		{
			// The holder grows before anything is written, so a failure leaves Count and contents
			// unchanged.
			if( EnsureCapacity( holder, holder.Count + 1 ) == 0 )
			{
				return 0;
			}
			holder.Slot.Items[ holder.Slot.Index + (int) holder.Count ] = value;
			holder.Count++;
			return 1;
		}

		/// <summary>
		/// position must be at most Count. Items from position to the end move up one slot, walking
		/// from the top down so each is copied before it is overwritten: [a, b, c] with position 1
		/// becomes [a, x, b, c].
		/// </summary>
		static public byte InsertItem( Holder holder, uint position, object value )
		{
			if( EnsureCapacity( holder, holder.Count + 1 ) == 0 )
			{
				return 0;
			}
			for( uint index = holder.Count; index > position; index-- )
			{
				holder.Slot.Items[ holder.Slot.Index + (int) index ] =
					holder.Slot.Items[ holder.Slot.Index + ( (int) index - 1 ) ];
			}
			holder.Slot.Items[ holder.Slot.Index + (int) position ] = value;
			holder.Count++;
			return 1;
		}

		static public object PeekLast( Holder holder )
		{
			// The holder must contain at least one item; with Count 0 the index would be one
			// before the cursor's base.
			return holder.Slot.Items[ holder.Slot.Index + ( (int) GetCount( holder ) - 1 ) ];
		}

		//========================================
		// Encoding tables
		//========================================
		static public CharValidator GetCharValidator( uint codePage )
		{
			// Every table accessor indexes an EncodingTables array by code page, so a code page
			// beyond the table's length throws IndexOutOfRangeException. The conversion
			// dispatchers below treat 0 as Shift_JIS, 1 as EUC-JP, 3 and 4 as UTF-16 little and
			// big endian, 5 and 6 as UTF-32 little and big endian, and other values as UTF-8.
			return EncodingTables.CharValidators[ (int) codePage ];
		}

		static public CharLengthFunction GetCharLengthFunction( uint codePage )
		{
			return EncodingTables.CharLengthFunctions[ (int) codePage ];
		}

		static public CharComparer GetComparer( uint codePage )
		{
			return EncodingTables.CharComparers[ (int) codePage ];
		}

		static public DigitParser GetDigitParser( uint codePage )
		{
			return EncodingTables.DigitParsers[ (int) codePage ];
		}

		static public LetterTest GetLetterTest( uint codePage )
		{
			return EncodingTables.LetterTests[ (int) codePage ];
		}

		static public BufferPosition GetNullTerminator( uint codePage )
		{
			return EncodingTables.NullTerminators[ (int) codePage ];
		}

		static public BufferPosition GetBackslashChar( uint codePage )
		{
			return EncodingTables.BackslashChars[ (int) codePage ];
		}

		static public BufferPosition GetSlashChar( uint codePage )
		{
			return EncodingTables.SlashChars[ (int) codePage ];
		}

		static public BufferPosition GetDotChar( uint codePage )
		{
			return EncodingTables.DotChars[ (int) codePage ];
		}

		static public ref EncodedText GetLineBreakChars( uint codePage )
		{
			// The ref accessors return references into the tables, so assigning through a result
			// changes the shared entry for every later user of that code page.
			return ref EncodingTables.LineBreakChars[ (int) codePage ];
		}

		static public ref EncodedText GetCarriageReturn( uint codePage )
		{
			return ref EncodingTables.CarriageReturns[ (int) codePage ];
		}

		static public ref EncodedText GetLineFeed( uint codePage )
		{
			return ref EncodingTables.LineFeeds[ (int) codePage ];
		}

		static public ref EncodedText GetWhitespaceChars( uint codePage )
		{
			return ref EncodingTables.WhitespaceChars[ (int) codePage ];
		}

		static public ref EncodedText GetDotText( uint codePage )
		{
			return ref EncodingTables.Dots[ (int) codePage ];
		}

		static public ref EncodedText GetParentText( uint codePage )
		{
			return ref EncodingTables.ParentTexts[ (int) codePage ];
		}

		static public ref EncodedText GetTextTableB( uint codePage )
		{
			return ref EncodingTables.Asterisks[ (int) codePage ];
		}

		static public ref EncodedText GetColonText( uint codePage )
		{
			return ref EncodingTables.Colons[ (int) codePage ];
		}

		static public ref EncodedText GetBackslashText( uint codePage )
		{
			return ref EncodingTables.Backslashes[ (int) codePage ];
		}

		static public ref EncodedText GetSlashText( uint codePage )
		{
			return ref EncodingTables.Slashes[ (int) codePage ];
		}

		static public ref EncodedText GetInvalidWindowsChars( uint codePage )
		{
			return ref EncodingTables.InvalidWindowsChars[ (int) codePage ];
		}

		static public ref EncodedText GetInvalidUnixChars( uint codePage )
		{
			return ref EncodingTables.InvalidUnixChars[ (int) codePage ];
		}

		static public ref EncodedText GetWindowsForbiddenSequence( uint codePage )
		{
			return ref EncodingTables.WindowsForbiddenSequences[ (int) codePage ];
		}

		static public ref EncodedText GetUnixForbiddenSequence( uint codePage )
		{
			return ref EncodingTables.UnixForbiddenSequences[ (int) codePage ];
		}

		static public ref EncodedText GetPlusSign( uint codePage )
		{
			return ref EncodingTables.PlusSigns[ (int) codePage ];
		}

		static public ref EncodedText GetMinusSign( uint codePage )
		{
			return ref EncodingTables.MinusSigns[ (int) codePage ];
		}

		static public ref EncodedText GetTextSetA( uint codePage )
		{
			// Code pages 3 to 6 have their own decimal digit texts; every other value falls back
			// to the default set.
			if( codePage == 3 ) { return ref EncodingTables.Utf16LeDecimalDigits; }
			if( codePage == 4 ) { return ref EncodingTables.Utf16BeDecimalDigits; }
			if( codePage == 5 ) { return ref EncodingTables.Utf32LeDecimalDigits; }
			if( codePage == 6 ) { return ref EncodingTables.Utf32BeDecimalDigits; }
			return ref EncodingTables.DefaultDecimalDigits;
		}

		static public ref EncodedText GetTextSetB( uint codePage )
		{
			// Same split for the hexadecimal digit texts.
			if( codePage == 3 ) { return ref EncodingTables.Utf16LeHexDigits; }
			if( codePage == 4 ) { return ref EncodingTables.Utf16BeHexDigits; }
			if( codePage == 5 ) { return ref EncodingTables.Utf32LeHexDigits; }
			if( codePage == 6 ) { return ref EncodingTables.Utf32BeHexDigits; }
			return ref EncodingTables.DefaultHexDigits;
		}

		static public ref EncodedText GetPathSeparator()
		{
			// Platform 0 uses backslash and any other value slash, always in the default code
			// page; GetPathSeparatorFor takes the code page from the caller instead.
			if( EncodedText.PlatformCode == 0 )
			{
				return ref EncodingTables.Backslashes[ (int) EncodedText.DefaultCodePage ];
			}
			return ref EncodingTables.Slashes[ (int) EncodedText.DefaultCodePage ];
		}

		static public ref EncodedText GetPathSeparatorFor( uint codePage )
		{
			if( EncodedText.PlatformCode == 0 )
			{
				return ref EncodingTables.Backslashes[ (int) codePage ];
			}
			return ref EncodingTables.Slashes[ (int) codePage ];
		}

		static public ref EncodedText GetPathSeparatorForPlatform( uint codePage, uint platform )
		{
			// Same choice, with the platform given explicitly instead of read from
			// EncodedText.PlatformCode.
			if( platform == 0 )
			{
				return ref EncodingTables.Backslashes[ (int) codePage ];
			}
			return ref EncodingTables.Slashes[ (int) codePage ];
		}

		//========================================
		// Segments
		//========================================
		static public void ClearText( ref EncodedText text )
		{
			// A cleared text has zero length, and its Data is whatever
			// BufferPosition.CastFromValue gives for null.
			text.Data = BufferPosition.CastFromValue( null );
			text.ByteLength = 0;
		}

		static public void SetText( ref EncodedText text, BufferPosition data, uint length )
		{
			text.Data = data;
			text.ByteLength = length;
		}

		static public void SkipBytes( ref EncodedText text, uint count )
		{
			// Moves the start forward by count bytes and shortens the view by the same amount;
			// count must not exceed ByteLength, or the uint length wraps.
			text.Data = BufferPosition.Advance( ref text.Data, (int) count );
			text.ByteLength -= count;
		}

		static public void TruncateBytes( ref EncodedText text, uint count )
		{
			// Shortens the view from its end; the data position stays where it is.
			text.ByteLength -= count;
		}

		//========================================
		// Character validation
		//========================================
		static public byte ValidateChar( BufferPosition text, uint length, ref uint charLength )
		{
			// Validators return 1 and set charLength to the byte length of the first character
			// when it is well formed and fits within length; otherwise they return 0 and leave
			// charLength alone.
			return ValidateCharWithCodePage( text, length, ref charLength, EncodedText.DefaultCodePage );
		}

		static public byte ValidateCharWithCodePage( BufferPosition text, uint length, ref uint charLength, uint codePage )
		{
			return GetCharValidator( codePage ).Invoke( text, length, ref charLength );
		}

		static public byte ValidateShiftJisChar( BufferPosition text, uint length, ref uint charLength )
		{
			if( length == 0 )
			{
				return 0;
			}
			byte first = text[ 0 ];
			// Single bytes are 0x00-0x7F and 0xA1-0xDF. Lead bytes 0x81-0x9F and 0xE0-0xFC need a
			// trail byte in 0x40-0x7E or 0x80-0xFC. So 82 A0 is one 2-byte character, and a lead
			// byte as the last byte of the text fails.
			if( first <= 0x7F || 0xA1 <= first && first <= 0xDF )
			{
				charLength = 1;
				return 1;
			}
			if( 0x81 <= first && first <= 0x9F || 0xE0 <= first && first <= 0xFC )
			{
				if( length < 2 )
				{
					return 0;
				}
				byte second = text[ 1 ];
				if( 0x40 <= second && second <= 0x7E || 0x80 <= second && second <= 0xFC )
				{
					charLength = 2;
					return 1;
				}
				return 0;
			}
			return 0;
		}

		static public byte ValidateEucJpChar( BufferPosition text, uint length, ref uint charLength )
		{
			if( length == 0 )
			{
				return 0;
			}
			byte first = text[ 0 ];
			// ASCII bytes stand alone. A lead byte in 0xA1-0xFE pairs with one byte in 0xA1-0xFE,
			// 0x8E pairs with one byte in 0xA1-0xDF, and 0x8F takes two bytes in 0xA1-0xFE for 3
			// bytes in all.
			if( first <= 0x7F )
			{
				charLength = 1;
				return 1;
			}
			if( 0xA1 <= first && first <= 0xFE )
			{
				if( length < 2 )
				{
					return 0;
				}
				byte second = text[ 1 ];
				if( 0xA1 <= second && second <= 0xFE )
				{
					charLength = 2;
					return 1;
				}
				return 0;
			}
			if( first == 0x8E )
			{
				if( length < 2 )
				{
					return 0;
				}
				byte second = text[ 1 ];
				if( 0xA1 <= second && second <= 0xDF )
				{
					charLength = 2;
					return 1;
				}
				return 0;
			}
			if( first == 0x8F )
			{
				if( length < 3 )
				{
					return 0;
				}
				byte second = text[ 1 ];
				byte third = text[ 2 ];
				if( 0xA1 <= second && second <= 0xFE && 0xA1 <= third && third <= 0xFE )
				{
					charLength = 3;
					return 1;
				}
				return 0;
			}
			return 0;
		}

		static public byte ValidateUtf8Char( BufferPosition text, uint length, ref uint charLength )
		{
			if( length == 0 )
			{
				return 0;
			}
			byte first = text[ 0 ];
			// Follows the well-formed UTF-8 byte ranges. Continuation bytes, 0xC0, 0xC1 and
			// 0xF5-0xFF never start a character. 0xE0 and 0xF0 need a raised second byte so
			// overlong forms fail, 0xED caps it at 0x9F so surrogates fail, and 0xF4 caps it at
			// 0x8F to stay within U+10FFFF. E3 81 82 validates as 3 bytes; E0 80 80 fails.
			if( first <= 0x7F )
			{
				charLength = 1;
				return 1;
			}
			byte second, third, fourth;
			if( 0xC2 <= first && first <= 0xDF )
			{
				if( length < 2 )
				{
					return 0;
				}
				second = text[ 1 ];
				if( 0x80 <= second && second <= 0xBF )
				{
					charLength = 2;
					return 1;
				}
				return 0;
			}
			if( first == 0xE0 )
			{
				if( length < 3 )
				{
					return 0;
				}
				second = text[ 1 ];
				third = text[ 2 ];
				if( 0xA0 <= second && second <= 0xBF && 0x80 <= third && third <= 0xBF )
				{
					charLength = 3;
					return 1;
				}
				return 0;
			}
			if( 0xE1 <= first && first <= 0xEC || 0xEE <= first && first <= 0xEF )
			{
				if( length < 3 )
				{
					return 0;
				}
				second = text[ 1 ];
				third = text[ 2 ];
				if( 0x80 <= second && second <= 0xBF && 0x80 <= third && third <= 0xBF )
				{
					charLength = 3;
					return 1;
				}
				return 0;
			}
			if( first == 0xED )
			{
				if( length < 3 )
				{
					return 0;
				}
				second = text[ 1 ];
				third = text[ 2 ];
				if( 0x80 <= second && second <= 0x9F && 0x80 <= third && third <= 0xBF )
				{
					charLength = 3;
					return 1;
				}
				return 0;
			}
			if( first == 0xF0 )
			{
				if( length < 4 )
				{
					return 0;
				}
				second = text[ 1 ];
				third = text[ 2 ];
				fourth = text[ 3 ];
				if( 0x90 <= second && second <= 0xBF && 0x80 <= third && third <= 0xBF && 0x80 <= fourth && fourth <= 0xBF )
				{
					charLength = 4;
					return 1;
				}
				return 0;
			}
			if( 0xF1 <= first && first <= 0xF3 )
			{
				if( length < 4 )
				{
					return 0;
				}
				second = text[ 1 ];
				third = text[ 2 ];
				fourth = text[ 3 ];
				if( 0x80 <= second && second <= 0xBF && 0x80 <= third && third <= 0xBF && 0x80 <= fourth && fourth <= 0xBF )
				{
					charLength = 4;
					return 1;
				}
				return 0;
			}
			if( first == 0xF4 )
			{
				if( length < 4 )
				{
					return 0;
				}
				second = text[ 1 ];
				third = text[ 2 ];
				fourth = text[ 3 ];
				if( 0x80 <= second && second <= 0x8F && 0x80 <= third && third <= 0xBF && 0x80 <= fourth && fourth <= 0xBF )
				{
					charLength = 4;
					return 1;
				}
				return 0;
			}
			return 0;
		}

		static public byte ValidateUtf16LeChar( BufferPosition text, uint length, ref uint charLength )
		{
			return ValidateUtf16Char( text, length, ref charLength, 1 );
		}

		static public byte ValidateUtf16BeChar( BufferPosition text, uint length, ref uint charLength )
		{
			return ValidateUtf16Char( text, length, ref charLength, 0 );
		}

		/// <summary>
		/// Reads the first 16-bit unit in the given byte order. A high surrogate (0xD800-0xDBFF)
		/// needs 4 bytes with a low surrogate next, so little-endian 3D D8 00 DE is one 4-byte
		/// character. Any other first unit counts as 2 bytes.
		/// </summary>
		static public byte ValidateUtf16Char( BufferPosition text, uint length, ref uint charLength, byte littleEndian )
		{
			if( length < 2 )
			{
				return 0;
			}
			// With littleEndian set, the high byte is the second byte of each unit.
			uint highIndex = littleEndian != 0 ? 1u : 0u;
			uint lowIndex = littleEndian != 0 ? 0u : 1u;
			ushort unit = (ushort) ( ( (uint) text[ (int) highIndex ] << 8 ) + text[ (int) lowIndex ] );
			if( 0xD800 <= unit && unit <= 0xDBFF )
			{
				if( length < 4 )
				{
					return 0;
				}
				ushort lowSurrogate = (ushort) ( ( (uint) text[ (int) highIndex + 2 ] << 8 ) + text[ (int) lowIndex + 2 ] );
				if( 0xDC00 <= lowSurrogate && lowSurrogate <= 0xDFFF )
				{
					charLength = 4;
					return 1;
				}
				return 0;
			}
			charLength = 2;
			return 1;
		}

		static public byte ValidateUtf32LeChar( BufferPosition text, uint length, ref uint charLength )
		{
			return ValidateUtf32Char( text, length, ref charLength, 1 );
		}

		static public byte ValidateUtf32BeChar( BufferPosition text, uint length, ref uint charLength )
		{
			return ValidateUtf32Char( text, length, ref charLength, 0 );
		}

		static public ushort ReadUtf16Unit( BufferPosition text, byte littleEndian )
		{
			// Little-endian order puts text[0] lowest and big-endian puts it highest, so 44 33 22
			// 11 read little-endian is 0x11223344.
			if( littleEndian != 0 )
			{
				return (ushort) ( ( (uint) text[ 1 ] << 8 ) + text[ 0 ] );
			}
			return (ushort) ( ( (uint) text[ 0 ] << 8 ) + text[ 1 ] );
		}

		static public uint ReadUtf32Unit( BufferPosition text, byte littleEndian )
		{
			if( littleEndian != 0 )
			{
				return
					( (uint) text[ 3 ] << 24 ) +
					( (uint) text[ 2 ] << 16 ) +
					( (uint) text[ 1 ] <<  8 ) +
					text[ 0 ];
			}
			return
				( (uint) text[ 0 ] << 24 ) +
				( (uint) text[ 1 ] << 16 ) +
				( (uint) text[ 2 ] <<  8 ) +
				text[ 3 ];
		}

		/// <summary>
		/// Accepts any 4-byte unit whose value is at most 0x10FFFF; larger values and texts shorter
		/// than 4 bytes fail.
		/// </summary>
		static public byte ValidateUtf32Char( BufferPosition text, uint length, ref uint charLength, byte littleEndian )
		{
			if( length < 4 )
			{
				return 0;
			}
			uint value = ReadUtf32Unit( text, littleEndian );
			if( value > 0x10FFFF )
			{
				return 0;
			}
			charLength = 4;
			return 1;
		}

		static public byte SkipCharacters( BufferPosition text, uint length )
		{
			return SkipCharacters( text, length, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Returns 1 only when the whole length splits into valid characters with nothing left
		/// over. UTF-8 41 E3 81 82 with length 4 gives 1, 41 E3 with length 2 gives 0, and length 0
		/// gives 1.
		/// </summary>
		static public byte SkipCharacters( BufferPosition text, uint length, uint codePage )
		{
			uint charLength = 0;
			while( length != 0 )
			{
				if( ValidateCharWithCodePage( text, length, ref charLength, codePage ) == 0 )
				{
					return 0;
				}
				text = BufferPosition.Advance( ref text, (int) charLength );
				length -= charLength;
			}
			return 1;
		}

		static public byte FindCharacter( BufferPosition text, uint length, BufferPosition target, ref uint position )
		{
			return FindCharacterWithCodePage( text, length, target, ref position, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Has three outcomes: 1 with position at the byte offset of the first character equal to
		/// target; 1 with position uint.MaxValue when none matches; or 0 with position at the
		/// offset of the first invalid character. Matching is case-sensitive.
		/// </summary>
		static public byte FindCharacterWithCodePage( BufferPosition text, uint length, BufferPosition target, ref uint position, uint codePage )
		{
			uint charLength = 0;
			uint offset = 0;
			// The target's length comes only from its first byte, through the code page's length
			// function.
			uint targetLength = GetCharacterLengthWithCodePage( target, codePage );
			while( length != 0 )
			{
				if( ValidateCharWithCodePage( text, length, ref charLength, codePage ) == 0 )
				{
					position = offset;
					return 0;
				}
				if( CompareChars( text, charLength, target, targetLength, 0, codePage ) == 0 )
				{
					position = offset;
					return 1;
				}
				text = BufferPosition.Advance( ref text, (int) charLength );
				length -= charLength;
				offset += charLength;
			}
			position = uint.MaxValue;
			return 1;
		}

		//========================================
		// Character lengths
		//========================================
		static public uint GetCharacterLength( BufferPosition text )
		{
			return GetCharacterLengthWithCodePage( text, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Length functions look only at the first byte or unit, without validating what follows or
		/// checking bounds; the Shift_JIS, EUC-JP and UTF-8 ones return 0 for a byte that cannot
		/// start a character.
		/// </summary>
		static public uint GetCharacterLengthWithCodePage( BufferPosition text, uint codePage )
		{
			return GetCharLengthFunction( codePage ).Invoke( text );
		}

		static public uint GetSjisCharLength( BufferPosition text )
		{
			// Same lead-byte ranges as ValidateShiftJisChar, without checking the trail byte.
			byte first = text[ 0 ];
			if( first <= 0x7F || 0xA1 <= first && first <= 0xDF )
			{
				return 1;
			}
			if( 0x81 <= first && first <= 0x9F || 0xE0 <= first && first <= 0xFC )
			{
				return 2;
			}
			return 0;
		}

		static public uint GetEucJpCharLength( BufferPosition text )
		{
			// Same lead-byte ranges as ValidateEucJpChar, giving 1, 2, 2 or 3 bytes.
			byte first = text[ 0 ];
			if( first <= 0x7F )
			{
				return 1;
			}
			if( 0xA1 <= first && first <= 0xFE )
			{
				return 2;
			}
			if( first == 0x8E )
			{
				return 2;
			}
			if( first == 0x8F )
			{
				return 3;
			}
			return 0;
		}

		static public uint GetUtf8CharLength( BufferPosition text )
		{
			// Gives 1 to 4 from the lead byte using the same ranges as ValidateUtf8Char.
			byte first = text[ 0 ];
			if( first <= 0x7F )
			{
				return 1;
			}
			if( 0xC2 <= first && first <= 0xDF )
			{
				return 2;
			}
			if( first == 0xE0 )
			{
				return 3;
			}
			if( 0xE1 <= first && first <= 0xEC || 0xEE <= first && first <= 0xEF )
			{
				return 3;
			}
			if( first == 0xED )
			{
				return 3;
			}
			if( first == 0xF0 )
			{
				return 4;
			}
			if( 0xF1 <= first && first <= 0xF3 )
			{
				return 4;
			}
			if( first == 0xF4 )
			{
				return 4;
			}
			return 0;
		}

		static public uint GetUtf16LeCharLength( BufferPosition text )
		{
			// These two pass the little-endian and big-endian flags to the UTF-16 length test.
			return GetUtf16CharLength( text, 1 );
		}

		static public uint GetUtf16BeCharLength( BufferPosition text )
		{
			return GetUtf16CharLength( text, 0 );
		}

		/// <summary>
		/// A high-surrogate unit means a 4-byte pair; any other unit means 2 bytes.
		/// </summary>
		static public uint GetUtf16CharLength( BufferPosition text, byte littleEndian )
		{
			uint highIndex = littleEndian != 0 ? 1u : 0u;
			uint lowIndex = littleEndian != 0 ? 0u : 1u;
			ushort unit = (ushort) ( ( (uint) text[ (int) highIndex ] << 8 ) + text[ (int) lowIndex ] );
			if( 0xD800 <= unit && unit <= 0xDBFF )
			{
				return 4;
			}
			return 2;
		}

		static public uint GetUtf32LeCharLength( BufferPosition text )
		{
			return GetUtf32CharLength( text, 1 );
		}

		static public uint GetUtf32BeCharLength( BufferPosition text )
		{
			return GetUtf32CharLength( text, 0 );
		}

		/// <summary>
		/// Every UTF-32 character is 4 bytes, so neither the text nor the byte order is read.
		/// </summary>
		static public uint GetUtf32CharLength( BufferPosition text, byte littleEndian )
		{
			return 4;
		}

		//========================================
		// Searching characters
		//========================================
		static public uint FindInText( BufferPosition text, uint length, BufferPosition target, byte matching, BufferPosition stop )
		{
			return FindChar( text, length, target, matching, stop, EncodedText.DefaultCodePage );
		}

		static public uint FindInTextWithCodePage( BufferPosition text, uint length, BufferPosition target, byte matching, BufferPosition stop, uint codePage )
		{
			return FindChar( text, length, target, matching, stop, codePage );
		}

		/// <summary>
		/// Walks text one character at a time. With matching set, it returns the byte offset of the
		/// first character found in set; with matching clear, the first character not in set. A
		/// stop character, or reaching length, ends the search with uint.MaxValue. With a set of
		/// space and tab and matching 0, two spaces followed by ab gives 2.
		/// </summary>
		static public uint FindAnyOf( BufferPosition text, uint length, ref EncodedText set, byte matching, BufferPosition stop, uint codePage )
		{
			uint stopLength = 0;
			if( BufferPosition.AreNotEqual( stop, null ) )
			{
				stopLength = GetCharacterLengthWithCodePage( stop, codePage );
			}
			uint offset = 0;
			while( true )
			{
				if( offset >= length )
				{
					return uint.MaxValue;
				}
				// Each position is taken from the start of text, so offset is always a byte offset
				// from text's beginning.
				BufferPosition current = BufferPosition.Advance( ref text, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				// In matching mode the set test comes before the stop test, so a stop character
				// that is also in the set is returned as a match; in the other mode the stop test
				// comes first.
				if( matching != 0 && ContainsChar( current, charLength, ref set, codePage ) != 0 )
				{
					return offset;
				}
				if( BufferPosition.AreNotEqual( stop, null ) && CompareChars( current, charLength, stop, stopLength, 0, codePage ) == 0 )
				{
					return uint.MaxValue;
				}
				if( matching == 0 && ContainsChar( current, charLength, ref set, codePage ) == 0 )
				{
					return offset;
				}
				offset += charLength;
			}
		}

		static public uint FindChar( BufferPosition text, uint length, BufferPosition target, byte matching, BufferPosition stop, uint codePage )
		{
			uint stopLength = 0;
			// Same scan as FindAnyOf, with one target character in place of a set. InitSegment
			// calls it with length uint.MaxValue, so there the scan ends only at the target or at
			// a stop character.
			uint targetLength = GetCharacterLengthWithCodePage( target, codePage );
			if( BufferPosition.AreNotEqual( stop, null ) )
			{
				stopLength = GetCharacterLengthWithCodePage( stop, codePage );
			}
			uint offset = 0;
			while( true )
			{
				if( offset >= length )
				{
					return uint.MaxValue;
				}
				BufferPosition current = BufferPosition.Advance( ref text, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( matching != 0 && CompareChars( current, charLength, target, targetLength, 0, codePage ) == 0 )
				{
					return offset;
				}
				if( BufferPosition.AreNotEqual( stop, null ) && CompareChars( current, charLength, stop, stopLength, 0, codePage ) == 0 )
				{
					return uint.MaxValue;
				}
				if( matching == 0 && CompareChars( current, charLength, target, targetLength, 0, codePage ) != 0 )
				{
					return offset;
				}
				offset += charLength;
			}
		}

		/// <summary>
		/// Walks set one character at a time and returns 1 when one equals the given character,
		/// case-sensitively; an empty set gives 0.
		/// </summary>
		static public byte ContainsChar( BufferPosition character, uint length, ref EncodedText set, uint codePage )
		{
			uint offset = 0;
			while( offset < set.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref set.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( CompareChars( current, charLength, character, length, 0, codePage ) == 0 )
				{
					return 1;
				}
				offset += charLength;
			}
			return 0;
		}

		//========================================
		// Character comparison
		//========================================
		static public int CompareShiftJisChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			// Characters of different byte lengths are ordered by length, so any single-byte
			// character sorts before any double-byte one. With ignoreCase, single bytes fold A-Z
			// to a-z, so 66 (B) and 98 (b) compare equal. Multi-byte characters compare byte by
			// byte with no folding.
			if( leftLength < rightLength )
			{
				return -1;
			}
			if( leftLength > rightLength )
			{
				return 1;
			}
			if( leftLength == 1 )
			{
				byte leftByte = left[ 0 ];
				byte rightByte = right[ 0 ];
				if( ignoreCase != 0 )
				{
					if( 65 <= leftByte && leftByte <= 90 )
					{
						leftByte += 32;
					}
					if( 65 <= rightByte && rightByte <= 90 )
					{
						rightByte += 32;
					}
				}
				if( leftByte < rightByte )
				{
					return -1;
				}
				if( leftByte > rightByte )
				{
					return 1;
				}
				return 0;
			}
			for( uint index = 0; index < leftLength; index++ )
			{
				byte leftByte = left[ (int) index ];
				byte rightByte = right[ (int) index ];
				if( leftByte < rightByte )
				{
					return -1;
				}
				if( leftByte > rightByte )
				{
					return 1;
				}
			}
			return 0;
		}

		static public int CompareEucJpChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			// EUC-JP characters use the same length-then-bytes ordering.
			return CompareShiftJisChars( left, leftLength, right, rightLength, ignoreCase );
		}

		static public uint DecodeUtf8CodePoint( BufferPosition text )
		{
			// Decodes by the lead byte's top bits without validating continuation bytes, so E3 81
			// 82 gives (3 << 12) | (1 << 6) | 2 = 0x3042. A lead byte matching none of the shorter
			// patterns takes the 4-byte branch.
			byte first = text[ 0 ];
			if( ( first & 0x80 ) == 0x00 )
			{
				return first;
			}
			if( ( first & 0xE0 ) == 0xC0 )
			{
				byte second = text[ 1 ];
				return ( ( first & 0x1Fu ) << 6 ) | ( second & 0x3Fu );
			}
			if( ( first & 0xF0 ) == 0xE0 )
			{
				byte second = text[ 1 ];
				byte third = text[ 2 ];
				return ( ( first & 0x0Fu ) << 12 ) | ( ( second & 0x3Fu ) << 6 ) | ( third & 0x3Fu );
			}
			byte secondByte = text[ 1 ];
			byte thirdByte = text[ 2 ];
			byte fourthByte = text[ 3 ];
			return ( ( first & 0x07u ) << 18 ) | ( ( secondByte & 0x3Fu ) << 12 ) | ( ( thirdByte & 0x3Fu ) << 6 ) | ( fourthByte & 0x3Fu );
		}

		static public int CompareCodeValues( uint left, uint right, byte ignoreCase )
		{
			// Only ASCII A-Z fold to lower case; all other values compare as plain numbers.
			if( ignoreCase != 0 )
			{
				if( 65 <= left && left <= 90 )
				{
					left += 32;
				}
				if( 65 <= right && right <= 90 )
				{
					right += 32;
				}
			}
			if( left < right )
			{
				return -1;
			}
			if( left > right )
			{
				return 1;
			}
			return 0;
		}

		static public int CompareCodePoints( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			// The length arguments are not used: each side is decoded from its own bytes, so
			// characters compare by code point.
			uint leftValue = DecodeUtf8CodePoint( left );
			uint rightValue = DecodeUtf8CodePoint( right );
			return CompareCodeValues( leftValue, rightValue, ignoreCase );
		}

		static public uint DecodeUtf16CodePoint( BufferPosition text, byte littleEndian )
		{
			uint highIndex = littleEndian != 0 ? 1u : 0u;
			uint lowIndex = littleEndian != 0 ? 0u : 1u;
			// A high surrogate combines with the following low surrogate, so D83D and DE00 give
			// (0x3D << 10) + 0x200 + 0x10000 = 0x1F600; any other unit is returned as is.
			ushort unit = (ushort) ( ( (uint) text[ (int) highIndex ] << 8 ) + text[ (int) lowIndex ] );
			if( 0xD800 <= unit && unit <= 0xDBFF )
			{
				ushort lowSurrogate = (ushort) ( ( (uint) text[ (int) highIndex + 2 ] << 8 ) + text[ (int) lowIndex + 2 ] );
				uint value = ( unit & 0x3FFu ) << 10;
				value += lowSurrogate & 0x3FFu;
				value += 0x10000;
				return value;
			}
			return unit;
		}

		static public int CompareUtf16LeChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			return CompareUtf16Chars( left, leftLength, right, rightLength, ignoreCase, 1 );
		}

		static public int CompareUtf16BeChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			return CompareUtf16Chars( left, leftLength, right, rightLength, ignoreCase, 0 );
		}

		static public int CompareUtf16Chars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase, byte littleEndian )
		{
			// Compares decoded code points, so a surrogate pair sorts above every single 16-bit
			// unit.
			uint leftValue = DecodeUtf16CodePoint( left, littleEndian );
			uint rightValue = DecodeUtf16CodePoint( right, littleEndian );
			return CompareCodeValues( leftValue, rightValue, ignoreCase );
		}

		static public int CompareUtf32LeChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			return CompareUtf32Chars( left, leftLength, right, rightLength, ignoreCase, 1 );
		}

		static public int CompareUtf32BeChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase )
		{
			return CompareUtf32Chars( left, leftLength, right, rightLength, ignoreCase, 0 );
		}

		static public int CompareUtf32Chars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase, byte littleEndian )
		{
			// UTF-32 units are compared as numbers after being read in the given byte order.
			uint leftValue = ReadUtf32Unit( left, littleEndian );
			uint rightValue = ReadUtf32Unit( right, littleEndian );
			return CompareCodeValues( leftValue, rightValue, ignoreCase );
		}

		static public int CompareChars( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength, byte ignoreCase, uint codePage )
		{
			// The result is negative, zero or positive as the code page's comparer decides;
			// callers here test it for zero or pass its sign on.
			return GetComparer( codePage ).Invoke( left, leftLength, right, rightLength, ignoreCase );
		}

		//========================================
		// Text comparison
		//========================================
		static public int CompareText( ref EncodedText left, ref EncodedText right, uint limit, byte ignoreCase )
		{
			return CompareTextWithCodePage( ref left, ref right, limit, ignoreCase, EncodedText.DefaultCodePage );
		}

		static public int CompareSegmentTo( ref EncodedText left, BufferPosition right, uint limit, byte ignoreCase )
		{
			EncodedText rightText = default( EncodedText );
			InitSegmentDefault( ref rightText, right );
			return CompareText( ref left, ref rightText, limit, ignoreCase );
		}

		static public int CompareSegmentToWithCodePage( ref EncodedText left, BufferPosition right, uint limit, byte ignoreCase, uint codePage )
		{
			EncodedText rightText = default( EncodedText );
			InitSegment( ref rightText, right, codePage );
			return CompareTextWithCodePage( ref left, ref rightText, limit, ignoreCase, codePage );
		}

		/// <summary>
		/// Compares two texts character by character over at most limit bytes. Reaching limit gives
		/// 0, and a text that runs out first is smaller: ab against abc gives -1 with limit
		/// uint.MaxValue but 0 with limit 2. FindSubstringIndexWithCodePage uses the limit to
		/// compare only the pattern's length.
		/// </summary>
		static public int CompareTextWithCodePage( ref EncodedText left, ref EncodedText right, uint limit, byte ignoreCase, uint codePage )
		{
			uint leftLength = 0, rightLength = 0;
			uint offset = 0;
			while( true )
			{
				if( offset >= limit )
				{
					return 0;
				}
				if( left.ByteLength <= offset )
				{
					return right.ByteLength <= offset ? 0 : -1;
				}
				if( right.ByteLength <= offset )
				{
					return 1;
				}
				BufferPosition leftChar = BufferPosition.Advance( ref left.Data, (int) offset );
				BufferPosition rightChar = BufferPosition.Advance( ref right.Data, (int) offset );
				uint remaining = limit - offset;
				// Both characters are validated against the bytes left before limit, and after an
				// equal comparison the shared offset advances by the left character's length.
				if( ValidateCharWithCodePage( leftChar, remaining, ref leftLength, codePage ) != 0 &&
					ValidateCharWithCodePage( rightChar, remaining, ref rightLength, codePage ) != 0 )
				{
					int result = CompareChars( leftChar, leftLength, rightChar, rightLength, ignoreCase, codePage );
					if( result != 0 )
					{
						return result;
					}
					offset += leftLength;
				}
				else
				{
					// Once either side holds an invalid character, the rest is compared byte by
					// byte under the same limit and end-of-text rules, and character mode does not
					// resume.
					while( true )
					{
						if( offset >= limit )
						{
							return 0;
						}
						if( left.ByteLength <= offset )
						{
							return right.ByteLength <= offset ? 0 : -1;
						}
						if( right.ByteLength <= offset )
						{
							return 1;
						}
						BufferPosition leftByteAt = BufferPosition.Advance( ref left.Data, (int) offset );
						BufferPosition rightByteAt = BufferPosition.Advance( ref right.Data, (int) offset );
						byte leftByte = BufferPosition.ToHandle( ref leftByteAt ).ReadByte();
						byte rightByte = BufferPosition.ToHandle( ref rightByteAt ).ReadByte();
						if( leftByte < rightByte )
						{
							return -1;
						}
						if( leftByte > rightByte )
						{
							return 1;
						}
						offset++;
					}
				}
			}
		}

		/// <summary>
		/// Plain lexicographic byte order in which a proper prefix is smaller: 61 62 against 61 62
		/// 63 gives -1.
		/// </summary>
		static public int CompareBytes( BufferPosition left, uint leftLength, BufferPosition right, uint rightLength )
		{
			uint index = 0;
			while( true )
			{
				if( index == leftLength && index == rightLength )
				{
					return 0;
				}
				if( index == leftLength )
				{
					return -1;
				}
				if( index == rightLength )
				{
					return 1;
				}
				byte leftByte = left[ (int) index ];
				byte rightByte = right[ (int) index ];
				if( leftByte < rightByte )
				{
					return -1;
				}
				if( leftByte > rightByte )
				{
					return 1;
				}
				index++;
			}
		}

		/// <summary>
		/// When a side's own code page differs from codePage, that side is converted into a 16-byte
		/// scratch buffer before the comparison with codePage's comparer. If a conversion fails,
		/// the result comes from CompareBytes on the left and right views as they stand at that
		/// point.
		/// </summary>
		static public int CompareCharsAcrossCodePages( BufferPosition left, uint leftLength, uint leftCodePage, BufferPosition right, uint rightLength, uint rightCodePage, byte ignoreCase, uint codePage )
		{
			BufferSpan leftBuffer = new BufferSpan( 16u );
			BufferSpan rightBuffer = new BufferSpan( 16u );
			if( codePage != leftCodePage )
			{
				EncodedText source = default( EncodedText );
				TextBuffer converted = default( TextBuffer );
				InitWriter( ref converted, leftBuffer, 0, 16 );
				source.Data = left;
				source.ByteLength = leftLength;
				if( AppendConverted( ref source, leftCodePage, ref converted, codePage ) == uint.MaxValue )
				{
					return CompareBytes( left, leftLength, right, rightLength );
				}
				// After conversion this side points at the scratch buffer, and its length is the
				// converted byte count.
				left = BufferSpan.ToPosition( ref leftBuffer );
				leftLength = converted.ValidLength;
			}
			if( codePage != rightCodePage )
			{
				EncodedText source = default( EncodedText );
				TextBuffer converted = default( TextBuffer );
				InitWriter( ref converted, rightBuffer, 0, 16 );
				source.Data = right;
				source.ByteLength = rightLength;
				if( AppendConverted( ref source, rightCodePage, ref converted, codePage ) == uint.MaxValue )
				{
					return CompareBytes( left, leftLength, right, rightLength );
				}
				right = BufferSpan.ToPosition( ref rightBuffer );
				rightLength = converted.ValidLength;
			}
			return CompareChars( left, leftLength, right, rightLength, ignoreCase, codePage );
		}

		/// <summary>
		/// Each side keeps its own byte offset, because one character can take a different number
		/// of bytes in each code page. Characters are compared after conversion to codePage; when
		/// either side holds an invalid character, the remaining bytes of both are compared raw. A
		/// text that runs out first is smaller.
		/// </summary>
		static public int CompareTextAcrossCodePages( ref EncodedText left, uint leftCodePage, ref EncodedText right, uint rightCodePage, byte ignoreCase, uint codePage )
		{
			uint leftOffset = 0;
			uint rightOffset = 0;
			uint leftLength = 0, rightLength = 0;
			while( true )
			{
				if( leftOffset >= left.ByteLength )
				{
					return rightOffset >= right.ByteLength ? 0 : -1;
				}
				if( rightOffset >= right.ByteLength )
				{
					return 1;
				}
				BufferPosition leftChar = BufferPosition.Advance( ref left.Data, (int) leftOffset );
				BufferPosition rightChar = BufferPosition.Advance( ref right.Data, (int) rightOffset );
				if( ValidateCharWithCodePage( leftChar, left.ByteLength - leftOffset, ref leftLength, leftCodePage ) != 0 &&
					ValidateCharWithCodePage( rightChar, right.ByteLength - rightOffset, ref rightLength, rightCodePage ) != 0 )
				{
					int result = CompareCharsAcrossCodePages( leftChar, leftLength, leftCodePage, rightChar, rightLength, rightCodePage, ignoreCase, codePage );
					if( result != 0 )
					{
						return result;
					}
					leftOffset += leftLength;
					rightOffset += rightLength;
				}
				else
				{
					return CompareBytes( leftChar, left.ByteLength - leftOffset, rightChar, right.ByteLength - rightOffset );
				}
			}
		}

		//========================================
		// Text search
		//========================================
		static public uint FindFirstIndex( ref EncodedText text, BufferPosition target )
		{
			// These search helpers pass a null stop, so a scan ends only at the end of the text;
			// uint.MaxValue means not found.
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindInText( text.Data, text.ByteLength, target, 1, stop );
		}

		static public uint FindFirstIndexWithCodePage( ref EncodedText text, BufferPosition target, uint codePage )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindInTextWithCodePage( text.Data, text.ByteLength, target, 1, stop, codePage );
		}

		/// <summary>
		/// matching 0 returns the first character that differs from target, which is the offset
		/// just past a leading run of target characters.
		/// </summary>
		static public uint FindFirstOther( ref EncodedText text, BufferPosition target )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindInText( text.Data, text.ByteLength, target, 0, stop );
		}

		static public uint FindFirstOtherWithCodePage( ref EncodedText text, BufferPosition target, uint codePage )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindInTextWithCodePage( text.Data, text.ByteLength, target, 0, stop, codePage );
		}

		static public uint FindLastIndex( ref EncodedText text, BufferPosition target )
		{
			return FindLastIndexWithCodePage( ref text, target, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Searches repeatedly, each time starting after the previous match, and returns the byte
		/// offset of the last match or uint.MaxValue. For a/b/c and '/', matches at 1 and 3 give 3.
		/// </summary>
		static public uint FindLastIndexWithCodePage( ref EncodedText text, BufferPosition target, uint codePage )
		{
			uint last = uint.MaxValue;
			uint offset = 0;
			while( true )
			{
				BufferPosition stop = BufferPosition.CastFromValue( null );
				// Each search starts at offset and reports a position relative to that start, so
				// offset is added back to get the absolute position.
				uint found = FindChar( BufferPosition.Advance( ref text.Data, (int) offset ), text.ByteLength - offset, target, 1, stop, codePage );
				if( found == uint.MaxValue )
				{
					return last;
				}
				last = offset + found;
				BufferPosition current = BufferPosition.Advance( ref text.Data, (int) last );
				offset = last + GetCharacterLengthWithCodePage( current, codePage );
			}
		}

		static public uint FindSubstringIndex( ref EncodedText text, ref EncodedText pattern )
		{
			return FindSubstringIndexWithCodePage( ref text, ref pattern, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// An empty pattern is found at 0. Otherwise the pattern's first character is located and
		/// the whole pattern compared there with the limit set to its byte length; on a mismatch
		/// the search resumes one character later. For abcabd and abd, the candidate at 0 fails and
		/// the one at 3 matches, giving 3.
		/// </summary>
		static public uint FindSubstringIndexWithCodePage( ref EncodedText text, ref EncodedText pattern, uint codePage )
		{
			if( pattern.ByteLength == 0 )
			{
				return 0;
			}
			EncodedText rest = text;
			EncodedText search = pattern;
			while( true )
			{
				// A remainder shorter than the pattern cannot contain it, which also ends the
				// search.
				if( rest.ByteLength < search.ByteLength )
				{
					return uint.MaxValue;
				}
				BufferPosition stop = BufferPosition.CastFromValue( null );
				uint found = FindChar( rest.Data, rest.ByteLength, search.Data, 1, stop, codePage );
				if( found == uint.MaxValue )
				{
					return uint.MaxValue;
				}
				// rest moves onto the candidate so the comparison starts there.
				rest.Data = BufferPosition.Advance( ref rest.Data, (int) found );
				rest.ByteLength -= found;
				if( CompareTextWithCodePage( ref rest, ref search, search.ByteLength, 0, codePage ) == 0 )
				{
					// The result is the byte distance between the match and the start of text.
					return (uint) BufferPosition.Distance( ref rest.Data, ref text.Data );
				}
				uint charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
				rest.Data = BufferPosition.Advance( ref rest.Data, (int) charLength );
				rest.ByteLength -= charLength;
			}
		}

		static public uint FindFirstOfSet( ref EncodedText text, ref EncodedText set )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindAnyOf( text.Data, text.ByteLength, ref set, 1, stop, EncodedText.DefaultCodePage );
		}

		static public uint FindFirstOfSetWithCodePage( ref EncodedText text, ref EncodedText set, uint codePage )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindAnyOf( text.Data, text.ByteLength, ref set, 1, stop, codePage );
		}

		static public uint FindFirstOfChars( ref EncodedText text, BufferPosition chars )
		{
			EncodedText set = default( EncodedText );
			InitSegmentDefault( ref set, chars );
			return FindFirstOfSet( ref text, ref set );
		}

		static public uint FindFirstOfCharsWithCodePage( ref EncodedText text, BufferPosition chars, uint codePage )
		{
			EncodedText set = default( EncodedText );
			InitSegment( ref set, chars, codePage );
			return FindFirstOfSetWithCodePage( ref text, ref set, codePage );
		}

		static public uint FindFirstNotOfSet( ref EncodedText text, ref EncodedText set )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindAnyOf( text.Data, text.ByteLength, ref set, 0, stop, EncodedText.DefaultCodePage );
		}

		static public uint FindFirstNotOfSetWithCodePage( ref EncodedText text, ref EncodedText set, uint codePage )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			return FindAnyOf( text.Data, text.ByteLength, ref set, 0, stop, codePage );
		}

		static public uint FindFirstNotOfChars( ref EncodedText text, BufferPosition chars )
		{
			EncodedText set = default( EncodedText );
			InitSegmentDefault( ref set, chars );
			return FindFirstNotOfSet( ref text, ref set );
		}

		static public uint FindFirstNotOfCharsWithCodePage( ref EncodedText text, BufferPosition chars, uint codePage )
		{
			EncodedText set = default( EncodedText );
			InitSegment( ref set, chars, codePage );
			return FindFirstNotOfSetWithCodePage( ref text, ref set, codePage );
		}

		/// <summary>
		/// This and the following Scan wrappers pass ScanGuarded one flag after set and one after
		/// guard, each 1 or 0, together with the default or given code page; the Chars forms first
		/// measure terminated buffers with InitSegment.
		/// </summary>
		static public uint ScanIncludeInclude( ref EncodedText text, ref EncodedText set, ref EncodedText guard )
		{
			return ScanGuarded( text.Data, text.ByteLength, ref set, 1, ref guard, 1, EncodedText.DefaultCodePage );
		}

		static public uint ScanIncludeIncludeWithCodePage( ref EncodedText text, ref EncodedText set, ref EncodedText guard, uint codePage )
		{
			return ScanGuarded( text.Data, text.ByteLength, ref set, 1, ref guard, 1, codePage );
		}

		static public uint ScanWithStop( ref EncodedText text, ref EncodedText set, ref EncodedText guard, ref uint stop, uint codePage )
		{
			// Uses ScanGuardedWithStop, which also reports through stop; SplitTokenWithCodePage
			// treats a stop other than uint.MaxValue as failure when no end was found.
			return ScanGuardedWithStop( text.Data, text.ByteLength, ref set, 1, ref guard, 1, ref stop, codePage );
		}

		static public uint ScanIncludeExclude( ref EncodedText text, ref EncodedText set, ref EncodedText guard )
		{
			return ScanGuarded( text.Data, text.ByteLength, ref set, 1, ref guard, 0, EncodedText.DefaultCodePage );
		}

		static public uint ScanIncludeExcludeWithCodePage( ref EncodedText text, ref EncodedText set, ref EncodedText guard, uint codePage )
		{
			return ScanGuarded( text.Data, text.ByteLength, ref set, 1, ref guard, 0, codePage );
		}

		static public uint ScanExcludeInclude( ref EncodedText text, ref EncodedText set, ref EncodedText guard )
		{
			return ScanGuarded( text.Data, text.ByteLength, ref set, 0, ref guard, 1, EncodedText.DefaultCodePage );
		}

		static public uint ScanExcludeIncludeWithCodePage( ref EncodedText text, ref EncodedText set, ref EncodedText guard, uint codePage )
		{
			return ScanGuarded( text.Data, text.ByteLength, ref set, 0, ref guard, 1, codePage );
		}

		static public uint ScanIncludeIncludeChars( ref EncodedText text, BufferPosition set, BufferPosition guard )
		{
			EncodedText setText = default( EncodedText );
			EncodedText guardText = default( EncodedText );
			InitSegmentDefault( ref setText, set );
			InitSegmentDefault( ref guardText, guard );
			return ScanIncludeInclude( ref text, ref setText, ref guardText );
		}

		static public uint ScanIncludeIncludeCharsWithCodePage( ref EncodedText text, BufferPosition set, BufferPosition guard, uint codePage )
		{
			EncodedText setText = default( EncodedText );
			EncodedText guardText = default( EncodedText );
			InitSegment( ref setText, set, codePage );
			InitSegment( ref guardText, guard, codePage );
			return ScanIncludeIncludeWithCodePage( ref text, ref setText, ref guardText, codePage );
		}

		static public uint ScanIncludeExcludeChars( ref EncodedText text, BufferPosition set, BufferPosition guard )
		{
			EncodedText setText = default( EncodedText );
			EncodedText guardText = default( EncodedText );
			InitSegmentDefault( ref setText, set );
			InitSegmentDefault( ref guardText, guard );
			return ScanIncludeExclude( ref text, ref setText, ref guardText );
		}

		static public uint ScanIncludeExcludeCharsWithCodePage( ref EncodedText text, BufferPosition set, BufferPosition guard, uint codePage )
		{
			EncodedText setText = default( EncodedText );
			EncodedText guardText = default( EncodedText );
			InitSegment( ref setText, set, codePage );
			InitSegment( ref guardText, guard, codePage );
			return ScanIncludeExcludeWithCodePage( ref text, ref setText, ref guardText, codePage );
		}

		static public uint ScanExcludeIncludeChars( ref EncodedText text, BufferPosition set, BufferPosition guard )
		{
			EncodedText setText = default( EncodedText );
			EncodedText guardText = default( EncodedText );
			InitSegmentDefault( ref setText, set );
			InitSegmentDefault( ref guardText, guard );
			return ScanExcludeInclude( ref text, ref setText, ref guardText );
		}

		static public uint ScanExcludeIncludeCharsWithCodePage( ref EncodedText text, BufferPosition set, BufferPosition guard, uint codePage )
		{
			EncodedText setText = default( EncodedText );
			EncodedText guardText = default( EncodedText );
			InitSegment( ref setText, set, codePage );
			InitSegment( ref guardText, guard, codePage );
			return ScanExcludeIncludeWithCodePage( ref text, ref setText, ref guardText, codePage );
		}

		static public uint CountOccurrences( ref EncodedText text, ref EncodedText set )
		{
			// Forwards to FindLastOfSet with matching 1 and the default code page and returns its
			// result unchanged; TrimTextWithCodePage calls the same helper with matching 0 and
			// treats the result as an offset.
			return FindLastOfSet( ref text, ref set, 1, EncodedText.DefaultCodePage );
		}

		static public uint CountOccurrencesOfChars( ref EncodedText text, BufferPosition chars )
		{
			EncodedText set = default( EncodedText );
			InitSegmentDefault( ref set, chars );
			return CountOccurrences( ref text, ref set );
		}

		static public uint CountNonOccurrences( ref EncodedText text, ref EncodedText set )
		{
			return FindLastOfSet( ref text, ref set, 0, EncodedText.DefaultCodePage );
		}

		static public uint CountNonOccurrencesOfChars( ref EncodedText text, BufferPosition chars )
		{
			EncodedText set = default( EncodedText );
			InitSegmentDefault( ref set, chars );
			return CountNonOccurrences( ref text, ref set );
		}

		/// <summary>
		/// Same walk as ContainsChar: 1 when the character equals one in set, 0 for an empty set or
		/// no match.
		/// </summary>
		static public byte SetContainsChar( BufferPosition character, uint length, ref EncodedText set, uint codePage )
		{
			uint offset = 0;
			while( offset < set.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref set.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( CompareChars( current, charLength, character, length, 0, codePage ) == 0 )
				{
					return 1;
				}
				offset += charLength;
			}
			return 0;
		}

		//========================================
		// Splitting
		//========================================
		static public byte SplitLine( ref EncodedText text, ref EncodedText line, ref EncodedText rest )
		{
			return SplitLineWithCodePage( ref text, ref line, ref rest, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Splits off the first line. With no line break, the whole text is the line, rest is empty
		/// at its end, and 0 returns. Otherwise line ends before the break. A carriage return found
		/// as the break and followed directly by a line feed is consumed as one break, so ab, CR,
		/// LF, cd gives line ab and rest cd.
		/// </summary>
		static public byte SplitLineWithCodePage( ref EncodedText text, ref EncodedText line, ref EncodedText rest, uint codePage )
		{
			BufferPosition stop = BufferPosition.CastFromValue( null );
			// The line-break characters come from the code page's table, and the first member
			// found decides where the line ends.
			uint found = FindAnyOf( text.Data, text.ByteLength, ref GetLineBreakChars( codePage ), 1, stop, codePage );
			if( found == uint.MaxValue )
			{
				line.Data = text.Data;
				line.ByteLength = text.ByteLength;
				rest.Data = BufferPosition.Advance( ref text.Data, (int) text.ByteLength );
				rest.ByteLength = 0;
				return 0;
			}
			EncodedText remainder = default( EncodedText );
			ref EncodedText carriageReturn = ref GetCarriageReturn( codePage );
			line.Data = text.Data;
			line.ByteLength = found;
			remainder.Data = BufferPosition.Advance( ref text.Data, (int) found );
			remainder.ByteLength = text.ByteLength - found;
			uint charLength = GetCharacterLengthWithCodePage( remainder.Data, codePage );
			if( CompareChars( remainder.Data, charLength, carriageReturn.Data, carriageReturn.ByteLength, 0, codePage ) == 0 )
			{
				ref EncodedText lineFeed = ref GetLineFeed( codePage );
				remainder.Data = BufferPosition.Advance( ref remainder.Data, (int) charLength );
				remainder.ByteLength -= charLength;
				if( remainder.ByteLength > 0 )
				{
					charLength = GetCharacterLengthWithCodePage( remainder.Data, codePage );
					if( CompareChars( remainder.Data, charLength, lineFeed.Data, lineFeed.ByteLength, 0, codePage ) == 0 )
					{
						// found moves onto the line feed, so skipping one carriage-return length
						// below also skips the feed; a single break character is skipped by the
						// carriage return's byte length.
						found += lineFeed.ByteLength;
					}
				}
			}
			BufferPosition lineEnd = BufferPosition.Advance( ref text.Data, (int) found );
			rest.Data = BufferPosition.Advance( ref lineEnd, (int) carriageReturn.ByteLength );
			rest.ByteLength = text.ByteLength - found - carriageReturn.ByteLength;
			// Returns 1 only when text follows the break, so a text ending in its only line break
			// returns 0 even though a break was found.
			return rest.ByteLength == 0 ? (byte) 0 : (byte) 1;
		}

		static public byte SplitToken( ref EncodedText text, ref EncodedText token, ref EncodedText rest, ref byte ended )
		{
			return SplitTokenWithCodePage( ref text, ref token, ref rest, ref ended, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Takes the next token after leading whitespace. Empty or all-whitespace text gives an
		/// empty token and rest at the end with ended set to 1; every other success clears ended. A
		/// token opening with a double quote runs to the next quote, which is dropped from both
		/// token and rest, and a missing closing quote returns 0.
		/// </summary>
		static public byte SplitTokenWithCodePage( ref EncodedText text, ref EncodedText token, ref EncodedText rest, ref byte ended, uint codePage )
		{
			uint start = FindFirstNotOfSetWithCodePage( ref text, ref GetWhitespaceChars( codePage ), codePage );
			if( start == uint.MaxValue )
			{
				token.Data = BufferPosition.Advance( ref text.Data, (int) text.ByteLength );
				token.ByteLength = 0;
				rest.Data = BufferPosition.Advance( ref text.Data, (int) text.ByteLength );
				rest.ByteLength = 0;
				ended = 1;
				return 1;
			}
			// The quote is encoded into a 32-byte scratch buffer in the code page, so searches and
			// comparisons use the same encoding as text.
			BufferSpan quoteBuffer = new BufferSpan( 32u );
			EncodedText quote = default( EncodedText );
			quote.Data = BufferSpan.ToPosition( ref quoteBuffer );
			LoadText( ref quote, "\"", codePage );
			token = text;
			SkipBytes( ref token, start );
			uint charLength = GetCharacterLengthWithCodePage( token.Data, codePage );
			if( CompareChars( token.Data, charLength, quote.Data, quote.ByteLength, 0, codePage ) == 0 )
			{
				SkipBytes( ref token, charLength );
				start = FindFirstOfSetWithCodePage( ref token, ref quote, codePage );
				if( start == uint.MaxValue )
				{
					return 0;
				}
				// For two spaces, "a b", a space and c, the token is a b and rest starts at the
				// space before c.
				rest.Data = BufferPosition.Advance( ref token.Data, (int) ( start + quote.ByteLength ) );
				rest.ByteLength = token.ByteLength - ( start + quote.ByteLength );
				token.ByteLength = start;
				ended = 0;
				return 1;
			}
			uint stop = 0;
			// An unquoted token ends at the offset ScanWithStop returns when searching the
			// whitespace set with the quote as guard, and rest starts there.
			start = ScanWithStop( ref token, ref GetWhitespaceChars( codePage ), ref quote, ref stop, codePage );
			if( start == uint.MaxValue )
			{
				// When nothing ends the token, a stop value other than uint.MaxValue returns 0;
				// otherwise the token runs to the end of the text and rest is empty.
				if( stop != uint.MaxValue )
				{
					return 0;
				}
				rest.Data = BufferPosition.Advance( ref token.Data, (int) token.ByteLength );
				rest.ByteLength = 0;
				ended = 0;
				return 1;
			}
			rest.Data = BufferPosition.Advance( ref token.Data, (int) start );
			rest.ByteLength = token.ByteLength - start;
			token.ByteLength = start;
			ended = 0;
			return 1;
		}

		//========================================
		// Segment init and trim
		//========================================
		static public void InitSegmentDefault( ref EncodedText text, BufferPosition data )
		{
			InitSegment( ref text, data, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Keeps Data and sets ByteLength to the offset of the code page's terminator character;
		/// data must contain one, because the scan has no other bound.
		/// </summary>
		static public void InitSegment( ref EncodedText text, BufferPosition data, uint codePage )
		{
			text.Data = data;
			BufferPosition stop = BufferPosition.CastFromValue( null );
			BufferPosition terminator = GetNullTerminator( codePage );
			text.ByteLength = FindChar( data, uint.MaxValue, terminator, 1, stop, codePage );
		}

		static public void TrimText( ref EncodedText text, ref EncodedText trimmed )
		{
			TrimTextWithCodePage( ref text, ref trimmed, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Finds the first character outside the whitespace set, takes FindLastOfSet's result as
		/// the offset of the last such character, and adds that character's length. Two spaces, ab,
		/// two spaces gives first 2 and end 3 + 1, so the view starts at 2 and is 2 bytes long.
		/// Empty or all-whitespace text gives a zero-length view at its start.
		/// </summary>
		static public void TrimTextWithCodePage( ref EncodedText text, ref EncodedText trimmed, uint codePage )
		{
			ref EncodedText whitespace = ref GetWhitespaceChars( codePage );
			BufferPosition stop = BufferPosition.CastFromValue( null );
			uint first = FindAnyOf( text.Data, text.ByteLength, ref whitespace, 0, stop, codePage );
			if( first == uint.MaxValue )
			{
				trimmed.Data = text.Data;
				trimmed.ByteLength = 0;
				return;
			}
			uint last = FindLastOfSet( ref text, ref whitespace, 0, codePage );
			BufferPosition lastChar = BufferPosition.Advance( ref text.Data, (int) last );
			last += GetCharacterLengthWithCodePage( lastChar, codePage );
			trimmed.Data = BufferPosition.Advance( ref text.Data, (int) first );
			trimmed.ByteLength = last - first;
		}

		//========================================
		// Digits and letters
		//========================================
		static public byte ParseShiftJisDigit( BufferPosition text, uint length, ref uint value )
		{
			// Shift_JIS and EUC-JP digits share the single-byte ASCII parser.
			return ParseAsciiDigit( text, length, ref value );
		}

		static public byte ParseEucJpDigit( BufferPosition text, uint length, ref uint value )
		{
			return ParseAsciiDigit( text, length, ref value );
		}

		static public byte ParseUtf16LeDigit( BufferPosition text, uint length, ref uint value )
		{
			return ParseUtf16Digit( text, length, ref value, 1 );
		}

		static public byte ParseUtf16BeDigit( BufferPosition text, uint length, ref uint value )
		{
			return ParseUtf16Digit( text, length, ref value, 0 );
		}

		static public byte ParseUtf32LeDigit( BufferPosition text, uint length, ref uint value )
		{
			return ParseUtf32Digit( text, length, ref value, 1 );
		}

		static public byte ParseUtf32BeDigit( BufferPosition text, uint length, ref uint value )
		{
			return ParseUtf32Digit( text, length, ref value, 0 );
		}

		static public byte ParseDigit( BufferPosition text, uint length, ref uint value, uint codePage )
		{
			// Dispatches through the code page's DigitParser; callers here read value only after a
			// nonzero result.
			return GetDigitParser( codePage ).Invoke( text, length, ref value );
		}

		static public byte IsAsciiLetter( BufferPosition text, uint length )
		{
			// Only a 1-byte character in A-Z or a-z counts.
			if( length != 1 )
			{
				return 0;
			}
			byte value = text[ 0 ];
			return ( 65 <= value && value <= 90 || 97 <= value && value <= 122 ) ? (byte) 1 : (byte) 0;
		}

		static public byte IsShiftJisLetter( BufferPosition text, uint length )
		{
			return IsAsciiLetter( text, length );
		}

		static public byte IsEucJpLetter( BufferPosition text, uint length )
		{
			return IsAsciiLetter( text, length );
		}

		static public byte IsUtf16LeLetter( BufferPosition text, uint length )
		{
			return IsUtf16Letter( text, length, 1 );
		}

		static public byte IsUtf16BeLetter( BufferPosition text, uint length )
		{
			return IsUtf16Letter( text, length, 0 );
		}

		static public byte IsUtf16Letter( BufferPosition text, uint length, byte littleEndian )
		{
			// A 2-byte unit counts when its high byte is zero and its low byte is an ASCII letter,
			// so letters beyond ASCII are not recognised.
			if( length != 2 )
			{
				return 0;
			}
			int highIndex = littleEndian != 0 ? 1 : 0;
			if( text[ highIndex ] != 0 )
			{
				return 0;
			}
			int lowIndex = littleEndian != 0 ? 0 : 1;
			byte value = text[ lowIndex ];
			return ( 65 <= value && value <= 90 || 97 <= value && value <= 122 ) ? (byte) 1 : (byte) 0;
		}

		static public byte IsUtf32LeLetter( BufferPosition text, uint length )
		{
			return IsUtf32Letter( text, length, 1 );
		}

		static public byte IsUtf32BeLetter( BufferPosition text, uint length )
		{
			return IsUtf32Letter( text, length, 0 );
		}

		static public byte IsUtf32Letter( BufferPosition text, uint length, byte littleEndian )
		{
			if( length != 4 )
			{
				return 0;
			}
			// The 4-byte value itself must fall in one of the ASCII letter ranges.
			uint value = ReadUtf32Unit( text, littleEndian );
			return ( 65 <= value && value <= 90 || 97 <= value && value <= 122 ) ? (byte) 1 : (byte) 0;
		}

		static public byte IsLetter( BufferPosition text, uint length, uint codePage )
		{
			return GetLetterTest( codePage ).Invoke( text, length );
		}

		//========================================
		// Number parsing
		//========================================
		static public byte TryParseUInt32( ref EncodedText text, ref uint value )
		{
			return TryParseUInt32WithCodePage( ref text, ref value, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Trims whitespace, then requires every remaining character to be a digit and builds the
		/// value in base 10. A 42 with spaces around it gives 42, while 4 2 and empty or
		/// all-whitespace text fail. value is written only on success.
		/// </summary>
		static public byte TryParseUInt32WithCodePage( ref EncodedText text, ref uint value, uint codePage )
		{
			uint digit = 0;
			EncodedText trimmed = default( EncodedText );
			TrimTextWithCodePage( ref text, ref trimmed, codePage );
			if( trimmed.ByteLength == 0 )
			{
				return 0;
			}
			uint result = 0;
			uint offset = 0;
			while( offset < trimmed.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref trimmed.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( ParseDigit( current, charLength, ref digit, codePage ) == 0 )
				{
					return 0;
				}
				offset += charLength;
				// The total is multiplied before each digit is added, so digits are taken most
				// significant first: 4 then 2 gives 42.
				result *= 10;
				result += digit;
			}
			value = result;
			return 1;
		}

		static public byte TryParseInt32( ref EncodedText text, ref int value )
		{
			return TryParseInt32WithCodePage( ref text, ref value, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Works like TryParseUInt32WithCodePage, but the first character may instead be a plus or
		/// minus sign. -12 gives -12, while 1-2 fails because a sign is accepted only in the first
		/// position. The sign is applied after all digits are read.
		/// </summary>
		static public byte TryParseInt32WithCodePage( ref EncodedText text, ref int value, uint codePage )
		{
			uint digit = 0;
			EncodedText trimmed = default( EncodedText );
			ref EncodedText plus = ref GetPlusSign( codePage );
			ref EncodedText minus = ref GetMinusSign( codePage );
			TrimTextWithCodePage( ref text, ref trimmed, codePage );
			if( trimmed.ByteLength == 0 )
			{
				return 0;
			}
			int result = 0;
			uint offset = 0;
			byte first = 1;
			byte positive = 1;
			while( offset < trimmed.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref trimmed.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( first != 0 )
				{
					if( CompareChars( current, charLength, plus.Data, plus.ByteLength, 0, codePage ) == 0 )
					{
						positive = 1;
					}
					else if( CompareChars( current, charLength, minus.Data, minus.ByteLength, 0, codePage ) == 0 )
					{
						positive = 0;
					}
					else if( ParseDigit( current, charLength, ref digit, codePage ) != 0 )
					{
						result *= 10;
						result += (int) digit;
					}
					else
					{
						return 0;
					}
					first = 0;
				}
				else if( ParseDigit( current, charLength, ref digit, codePage ) != 0 )
				{
					result *= 10;
					result += (int) digit;
				}
				else
				{
					return 0;
				}
				offset += charLength;
			}
			if( positive == 0 )
			{
				result = -result;
			}
			value = result;
			return 1;
		}

		static public byte TryParseUInt64( ref EncodedText text, ref ulong value )
		{
			return TryParseUInt64WithCodePage( ref text, ref value, EncodedText.DefaultCodePage );
		}

		static public byte TryParseUInt64WithCodePage( ref EncodedText text, ref ulong value, uint codePage )
		{
			uint digit = 0;
			EncodedText trimmed = default( EncodedText );
			TrimTextWithCodePage( ref text, ref trimmed, codePage );
			if( trimmed.ByteLength == 0 )
			{
				return 0;
			}
			ulong result = 0;
			uint offset = 0;
			while( offset < trimmed.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref trimmed.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( ParseDigit( current, charLength, ref digit, codePage ) == 0 )
				{
					return 0;
				}
				offset += charLength;
				result *= 10;
				result += digit;
			}
			value = result;
			return 1;
		}

		/// <summary>
		/// Base 8 with the same trimming, where a digit of 8 or more fails: 17 gives 15, and 18
		/// returns 0.
		/// </summary>
		static public byte TryParseOctal( ref EncodedText text, ref ulong value, uint codePage )
		{
			uint digit = 0;
			EncodedText trimmed = default( EncodedText );
			TrimTextWithCodePage( ref text, ref trimmed, codePage );
			if( trimmed.ByteLength == 0 )
			{
				return 0;
			}
			ulong result = 0;
			uint offset = 0;
			while( offset < trimmed.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref trimmed.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( ParseDigit( current, charLength, ref digit, codePage ) == 0 )
				{
					return 0;
				}
				if( digit >= 8 )
				{
					return 0;
				}
				offset += charLength;
				result *= 8;
				result += digit;
			}
			value = result;
			return 1;
		}

		static public byte TryParseInt64( ref EncodedText text, ref long value )
		{
			return ParseInt64( ref text, ref value, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// 64-bit form of TryParseInt32WithCodePage, with the same sign and trimming rules.
		/// </summary>
		static public byte ParseInt64( ref EncodedText text, ref long value, uint codePage )
		{
			uint digit = 0;
			EncodedText trimmed = default( EncodedText );
			ref EncodedText plus = ref GetPlusSign( codePage );
			ref EncodedText minus = ref GetMinusSign( codePage );
			TrimTextWithCodePage( ref text, ref trimmed, codePage );
			if( trimmed.ByteLength == 0 )
			{
				return 0;
			}
			long result = 0;
			uint offset = 0;
			byte first = 1;
			byte positive = 1;
			while( offset < trimmed.ByteLength )
			{
				BufferPosition current = BufferPosition.Advance( ref trimmed.Data, (int) offset );
				uint charLength = GetCharacterLengthWithCodePage( current, codePage );
				if( first != 0 )
				{
					if( CompareChars( current, charLength, plus.Data, plus.ByteLength, 0, codePage ) == 0 )
					{
						positive = 1;
					}
					else if( CompareChars( current, charLength, minus.Data, minus.ByteLength, 0, codePage ) == 0 )
					{
						positive = 0;
					}
					else if( ParseDigit( current, charLength, ref digit, codePage ) != 0 )
					{
						result *= 10;
						result += digit;
					}
					else
					{
						return 0;
					}
					first = 0;
				}
				else if( ParseDigit( current, charLength, ref digit, codePage ) != 0 )
				{
					result *= 10;
					result += digit;
				}
				else
				{
					return 0;
				}
				offset += charLength;
			}
			if( positive == 0 )
			{
				result = -result;
			}
			value = result;
			return 1;
		}

		static public byte TryCopyTerminated( ref EncodedText text, BufferSpan buffer, uint capacity )
		{
			return TryCopyTerminatedWithCodePage( ref text, buffer, capacity, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Copies text followed by the code page's terminator, whose byte length comes from its
		/// length function; the total must fit in capacity. With a 10-byte text and a 2-byte
		/// terminator, capacity 12 succeeds and capacity 11 returns 0 with nothing copied.
		/// </summary>
		static public byte TryCopyTerminatedWithCodePage( ref EncodedText text, BufferSpan buffer, uint capacity, uint codePage )
		{
			BufferPosition terminator = GetNullTerminator( codePage );
			uint length = GetCharacterLengthWithCodePage( terminator, codePage );
			if( text.ByteLength + length > capacity )
			{
				return 0;
			}
			BufferSpan.Copy( ref text.Data, ref buffer, (int) text.ByteLength );
			BufferSpan tail = BufferSpan.Advance( ref buffer, (int) text.ByteLength );
			BufferSpan.Copy( ref terminator, ref tail, (int) length );
			return 1;
		}

		//========================================
		// Path splitting
		//========================================
		static public void SplitPath( ref EncodedText path, ref EncodedText directory, ref EncodedText name )
		{
			// Platform 0 splits at backslashes and any other value at slashes, both in the default
			// code page; SplitPathCore does the splitting.
			if( EncodedText.PlatformCode == 0 )
			{
				SplitWindowsPath( ref path, ref directory, ref name );
			}
			else
			{
				SplitUnixPath( ref path, ref directory, ref name );
			}
		}

		static public void SplitPathFor( ref EncodedText path, ref EncodedText directory, ref EncodedText name, uint codePage )
		{
			SplitPathForPlatform( ref path, ref directory, ref name, codePage, EncodedText.PlatformCode );
		}

		static public void SplitWindowsPath( ref EncodedText path, ref EncodedText directory, ref EncodedText name )
		{
			BufferPosition separator = GetBackslashChar( EncodedText.DefaultCodePage );
			SplitPathCore( ref path, ref directory, ref name, separator, EncodedText.DefaultCodePage );
		}

		static public void SplitUnixPath( ref EncodedText path, ref EncodedText directory, ref EncodedText name )
		{
			BufferPosition separator = GetSlashChar( EncodedText.DefaultCodePage );
			SplitPathCore( ref path, ref directory, ref name, separator, EncodedText.DefaultCodePage );
		}

		static public void SplitWindowsPathWithCodePage( ref EncodedText path, ref EncodedText directory, ref EncodedText name, uint codePage )
		{
			BufferPosition separator = GetBackslashChar( codePage );
			SplitPathCore( ref path, ref directory, ref name, separator, codePage );
		}

		static public void SplitUnixPathWithCodePage( ref EncodedText path, ref EncodedText directory, ref EncodedText name, uint codePage )
		{
			BufferPosition separator = GetSlashChar( codePage );
			SplitPathCore( ref path, ref directory, ref name, separator, codePage );
		}

		static public void SplitPathForPlatform( ref EncodedText path, ref EncodedText directory, ref EncodedText name, uint codePage, uint platform )
		{
			if( platform == 0 )
			{
				SplitWindowsPathWithCodePage( ref path, ref directory, ref name, codePage );
			}
			else
			{
				SplitUnixPathWithCodePage( ref path, ref directory, ref name, codePage );
			}
		}

		static public void SplitFullPath( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension )
		{
			SplitFullPathWithCodePage( ref path, ref directory, ref name, ref extension, EncodedText.DefaultCodePage );
		}

		static public void SplitFullPathWithCodePage( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension, uint codePage )
		{
			SplitFullPathForPlatform( ref path, ref directory, ref name, ref extension, codePage, EncodedText.PlatformCode );
		}

		static public void SplitFullPathForPlatform( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension, uint codePage, uint platform )
		{
			// Same platform choice for the four-way split that also separates the extension.
			if( platform == 0 )
			{
				SplitFullWindowsPathWithCodePage( ref path, ref directory, ref name, ref extension, codePage );
			}
			else
			{
				SplitFullUnixPathWithCodePage( ref path, ref directory, ref name, ref extension, codePage );
			}
		}

		static public void SplitFullWindowsPath( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension )
		{
			BufferPosition separator = GetBackslashChar( EncodedText.DefaultCodePage );
			SplitFullPathCore( ref path, ref directory, ref name, ref extension, separator, EncodedText.DefaultCodePage );
		}

		static public void SplitFullUnixPath( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension )
		{
			BufferPosition separator = GetSlashChar( EncodedText.DefaultCodePage );
			SplitFullPathCore( ref path, ref directory, ref name, ref extension, separator, EncodedText.DefaultCodePage );
		}

		static public void SplitFullWindowsPathWithCodePage( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension, uint codePage )
		{
			BufferPosition separator = GetBackslashChar( codePage );
			SplitFullPathCore( ref path, ref directory, ref name, ref extension, separator, codePage );
		}

		static public void SplitFullUnixPathWithCodePage( ref EncodedText path, ref EncodedText directory, ref EncodedText name, ref EncodedText extension, uint codePage )
		{
			BufferPosition separator = GetSlashChar( codePage );
			SplitFullPathCore( ref path, ref directory, ref name, ref extension, separator, codePage );
		}

		//========================================
		// Writer
		//========================================
		static public void ResetWriter( ref TextBuffer writer )
		{
			// Detaches the storage without touching its contents.
			writer.Storage = BufferSpan.CastFromValue( null );
			writer.ValidLength = 0;
			writer.Capacity = 0;
		}

		/// <summary>
		/// Makes tail a writer over the unused part of source: its storage starts at source's
		/// ValidLength, its capacity is what is left, and nothing is written yet. Writing into tail
		/// does not change source until CommitTail.
		/// </summary>
		static public void AttachTail( ref TextBuffer tail, ref TextBuffer source )
		{
			BufferSpan rest = BufferSpan.Advance( ref source.Storage, (int) source.ValidLength );
			InitWriter( ref tail, rest, 0, source.Capacity - source.ValidLength );
		}

		/// <summary>
		/// Adds what tail wrote to target's length, then re-attaches tail after the new end so it
		/// can be reused. Example: target holds 5 of 20 bytes and tail writes 3, so target holds 8
		/// and tail covers the last 12.
		/// </summary>
		static public void CommitTail( ref TextBuffer tail, ref TextBuffer target )
		{
			target.ValidLength += tail.ValidLength;
			AttachTail( ref tail, ref target );
		}

		static public void InitWriter( ref TextBuffer writer, BufferSpan storage, uint validLength, uint capacity )
		{
			writer.Storage = storage;
			writer.ValidLength = validLength;
			writer.Capacity = capacity;
		}

		/// <summary>
		/// Swaps storage, length and capacity together, so each writer keeps a matching set of all
		/// three.
		/// </summary>
		static public void SwapWriters( ref TextBuffer first, ref TextBuffer second )
		{
			BufferSpan storage = first.Storage;
			first.Storage = second.Storage;
			second.Storage = storage;
			uint value = first.ValidLength;
			first.ValidLength = second.ValidLength;
			second.ValidLength = value;
			value = first.Capacity;
			first.Capacity = second.Capacity;
			second.Capacity = value;
		}

		/// <summary>
		/// The text views the writer's storage from its start for ValidLength bytes.
		/// </summary>
		static public void GetWrittenText( ref TextBuffer writer, ref EncodedText text )
		{
			text.Data = BufferSpan.ToPosition( ref writer.Storage );
			text.ByteLength = writer.ValidLength;
		}

		/// <summary>
		/// Copies the written bytes plus a default-code-page terminator into buffer when both fit
		/// in capacity; otherwise returns 0 and copies nothing.
		/// </summary>
		static public byte TryCopyWrittenTerminated( ref TextBuffer writer, BufferSpan buffer, uint capacity )
		{
			BufferPosition terminator = GetNullTerminator( EncodedText.DefaultCodePage );
			uint length = GetCharLengthFunction( EncodedText.DefaultCodePage ).Invoke( terminator );
			if( writer.ValidLength + length > capacity )
			{
				return 0;
			}
			BufferPosition written = BufferSpan.ToPosition( ref writer.Storage );
			BufferSpan.Copy( ref written, ref buffer, (int) writer.ValidLength );
			BufferSpan tail = BufferSpan.Advance( ref buffer, (int) writer.ValidLength );
			BufferSpan.Copy( ref terminator, ref tail, (int) length );
			return 1;
		}

		static public byte AppendTerminator( ref TextBuffer writer )
		{
			return AppendTerminatorWithCodePage( ref writer, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Writes the terminator just past the valid bytes without increasing ValidLength, so the
		/// length still excludes it and a later append overwrites it.
		/// </summary>
		static public byte AppendTerminatorWithCodePage( ref TextBuffer writer, uint codePage )
		{
			BufferPosition terminator = GetNullTerminator( codePage );
			uint length = GetCharLengthFunction( codePage ).Invoke( terminator );
			if( writer.ValidLength + length > writer.Capacity )
			{
				return 0;
			}
			BufferSpan tail = BufferSpan.Advance( ref writer.Storage, (int) writer.ValidLength );
			BufferSpan.Copy( ref terminator, ref tail, (int) length );
			return 1;
		}

		static public byte WriteSegment( ref TextBuffer writer, ref EncodedText text )
		{
			// ValidLength is cleared before the capacity check, so a text that does not fit leaves
			// the writer empty, not unchanged.
			writer.ValidLength = 0;
			if( text.ByteLength > writer.Capacity )
			{
				return 0;
			}
			BufferPosition data = text.Data;
			BufferSpan.Copy( ref data, ref writer.Storage, (int) text.ByteLength );
			writer.ValidLength = text.ByteLength;
			return 1;
		}

		static public byte AppendWriter( ref TextBuffer writer, ref TextBuffer source )
		{
			// Every append checks capacity first and writes nothing when the result would not fit.
			if( writer.ValidLength + source.ValidLength > writer.Capacity )
			{
				return 0;
			}
			BufferSpan tail = BufferSpan.Advance( ref writer.Storage, (int) writer.ValidLength );
			BufferPosition data = BufferSpan.ToPosition( ref source.Storage );
			BufferSpan.Copy( ref data, ref tail, (int) source.ValidLength );
			writer.ValidLength += source.ValidLength;
			return 1;
		}

		static public byte AppendSegment( ref TextBuffer writer, ref EncodedText text )
		{
			if( writer.ValidLength + text.ByteLength > writer.Capacity )
			{
				return 0;
			}
			BufferSpan tail = BufferSpan.Advance( ref writer.Storage, (int) writer.ValidLength );
			BufferPosition data = text.Data;
			BufferSpan.Copy( ref data, ref tail, (int) text.ByteLength );
			writer.ValidLength += text.ByteLength;
			return 1;
		}

		/// <summary>
		/// Replaces the contents with first and then appends second; if second does not fit, the
		/// writer keeps first alone and 0 returns.
		/// </summary>
		static public byte WriteTwoSegments( ref TextBuffer writer, ref EncodedText first, ref EncodedText second )
		{
			if( WriteSegment( ref writer, ref first ) == 0 )
			{
				return 0;
			}
			if( AppendSegment( ref writer, ref second ) == 0 )
			{
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// first stays appended even when appending second then fails.
		/// </summary>
		static public byte AppendTwoSegments( ref TextBuffer writer, ref EncodedText first, ref EncodedText second )
		{
			if( AppendSegment( ref writer, ref first ) == 0 )
			{
				return 0;
			}
			if( AppendSegment( ref writer, ref second ) == 0 )
			{
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Copies exactly length bytes from the start of text regardless of its ByteLength;
		/// NormalizePathCore uses this to copy only the root part of a path.
		/// </summary>
		static public byte AppendBytes( ref TextBuffer writer, ref EncodedText text, uint length )
		{
			if( writer.ValidLength + length > writer.Capacity )
			{
				return 0;
			}
			BufferSpan tail = BufferSpan.Advance( ref writer.Storage, (int) writer.ValidLength );
			BufferPosition data = text.Data;
			BufferSpan.Copy( ref data, ref tail, (int) length );
			writer.ValidLength += length;
			return 1;
		}

		static public byte AppendChar( ref TextBuffer writer, BufferPosition character )
		{
			return AppendCharWithCodePage( ref writer, character, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Appends one character whose byte length comes from the code page's length function.
		/// </summary>
		static public byte AppendCharWithCodePage( ref TextBuffer writer, BufferPosition character, uint codePage )
		{
			uint length = GetCharLengthFunction( codePage ).Invoke( character );
			if( writer.ValidLength + length > writer.Capacity )
			{
				return 0;
			}
			BufferSpan tail = BufferSpan.Advance( ref writer.Storage, (int) writer.ValidLength );
			BufferSpan.Copy( ref character, ref tail, (int) length );
			writer.ValidLength += length;
			return 1;
		}

		//========================================
		// Number formatting
		//========================================
		static public byte WriteFormattedInteger( ref TextBuffer writer, uint value, byte zeroPad, int width, uint radix, byte upperCase, uint codePage )
		{
			// Width 0 writes nothing and succeeds, and a negative width means no padding. Zero is
			// written as width - 1 pad characters followed by 0, so width 3 gives 000 with zero
			// padding, or two spaces and 0 without.
			if( width == 0 )
			{
				return 1;
			}
			if( value == 0 )
			{
				if( width > 0 )
				{
					for( int index = 0; index < width - 1; index++ )
					{
						byte pad = zeroPad != 0 ? (byte) '0' : (byte) ' ';
						if( AppendByteChar( ref writer, pad, codePage ) == 0 )
						{
							return 0;
						}
					}
				}
				return AppendByteChar( ref writer, (byte) '0', codePage );
			}
			// Other values are written into a tail writer, so nothing reaches writer until
			// CommitTail, and a failure part way leaves writer's ValidLength as it was.
			TextBuffer digits = default( TextBuffer );
			AttachTail( ref digits, ref writer );
			while( value > 0 )
			{
				// Digits come out least significant first, and values of 10 and up map to letters
				// from a or A, so 255 in radix 16 upper case produces F and then F.
				uint digit = value % radix;
				byte character;
				if( digit < 10 )
				{
					character = (byte) ( digit + '0' );
				}
				else
				{
					digit -= 10;
					if( upperCase != 0 )
					{
						character = (byte) ( digit + 'A' );
					}
					else
					{
						character = (byte) ( digit + 'a' );
					}
				}
				if( AppendByteChar( ref digits, character, codePage ) == 0 )
				{
					return 0;
				}
				value /= radix;
				if( width > 0 )
				{
					width--;
				}
			}
			// Padding goes after the digits in the tail, and ReverseWritten runs before the
			// commit; with width 4 and zero padding, 255 in hexadecimal leaves F, F, 0, 0 in the
			// tail before that step.
			if( width > 0 )
			{
				for( int index = 0; index < width; index++ )
				{
					byte pad = zeroPad != 0 ? (byte) '0' : (byte) ' ';
					if( AppendByteChar( ref digits, pad, codePage ) == 0 )
					{
						return 0;
					}
				}
			}
			ReverseWritten( ref digits, codePage );
			CommitTail( ref digits, ref writer );
			return 1;
		}

		static public byte WriteSignedInt32( ref TextBuffer writer, int value, uint codePage )
		{
			if( value >= 0 )
			{
				// Non-negative values go through WriteFormattedInteger in radix 10 with no width.
				return WriteFormattedInteger( ref writer, (uint) value, 0, -1, 10, 0, codePage );
			}
			// The minus sign and the digits of the negated value go into one tail and are
			// committed together, so a failure leaves writer unchanged; -42 writes - followed by
			// the digits of 42.
			TextBuffer tail = default( TextBuffer );
			AttachTail( ref tail, ref writer );
			if( AppendByteChar( ref tail, (byte) '-', codePage ) == 0 )
			{
				return 0;
			}
			if( WriteFormattedInteger( ref tail, (uint) ( -value ), 0, -1, 10, 0, codePage ) == 0 )
			{
				return 0;
			}
			CommitTail( ref tail, ref writer );
			return 1;
		}

		/// <summary>
		/// Same digit loop in 64 bits, always base 10 with no width or padding; zero writes a
		/// single 0.
		/// </summary>
		static public byte WriteUInt64( ref TextBuffer writer, ulong value, uint codePage )
		{
			if( value == 0 )
			{
				return AppendByteChar( ref writer, (byte) '0', codePage );
			}
			TextBuffer digits = default( TextBuffer );
			AttachTail( ref digits, ref writer );
			while( value > 0 )
			{
				ulong digit = value % 10;
				if( AppendByteChar( ref digits, (byte) ( digit + '0' ), codePage ) == 0 )
				{
					return 0;
				}
				value /= 10;
			}
			ReverseWritten( ref digits, codePage );
			CommitTail( ref digits, ref writer );
			return 1;
		}

		static public byte WriteSignedInt64( ref TextBuffer writer, long value, uint codePage )
		{
			if( value >= 0 )
			{
				return WriteUInt64( ref writer, (ulong) value, codePage );
			}
			// Sign and digits share one tail, as in WriteSignedInt32.
			TextBuffer tail = default( TextBuffer );
			AttachTail( ref tail, ref writer );
			if( AppendByteChar( ref tail, (byte) '-', codePage ) == 0 )
			{
				return 0;
			}
			if( WriteUInt64( ref tail, (ulong) ( -value ), codePage ) == 0 )
			{
				return 0;
			}
			CommitTail( ref tail, ref writer );
			return 1;
		}

		//========================================
		// Replace
		//========================================
		static public void ReplaceAll( ref TextBuffer writer, ref EncodedText pattern, ref EncodedText replacement )
		{
			ReplaceAllWithCodePage( ref writer, ref pattern, ref replacement, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Overwrites the written text in place with replacement's bytes at each match of pattern,
		/// and ValidLength never changes; scanning resumes after the replaced bytes. Replacing /
		/// with \ in a/b/c gives a\b\c.
		/// </summary>
		static public void ReplaceAllWithCodePage( ref TextBuffer writer, ref EncodedText pattern, ref EncodedText replacement, uint codePage )
		{
			EncodedText rest = default( EncodedText );
			GetWrittenText( ref writer, ref rest );
			while( rest.ByteLength > 0 )
			{
				uint found = FindSubstringIndexWithCodePage( ref rest, ref pattern, codePage );
				if( found == uint.MaxValue )
				{
					break;
				}
				BufferPosition match = BufferPosition.Advance( ref rest.Data, (int) found );
				BufferSpan target = BufferSpan.FromPosition( ref match );
				BufferSpan.Copy( ref replacement.Data, ref target, (int) replacement.ByteLength );
				rest.Data = BufferPosition.Advance( ref rest.Data, (int) ( found + replacement.ByteLength ) );
				rest.ByteLength -= found + replacement.ByteLength;
			}
		}

		//========================================
		// Path normalization
		//========================================
		static public byte NormalizePath( ref EncodedText path, ref TextBuffer writer )
		{
			return NormalizePathForPlatform( ref path, ref writer, EncodedText.DefaultCodePage, EncodedText.PlatformCode );
		}

		static public byte NormalizeWindowsPath( ref EncodedText path, ref TextBuffer writer )
		{
			return NormalizeWindowsPathWithCodePage( ref path, ref writer, EncodedText.DefaultCodePage );
		}

		static public byte NormalizeUnixPath( ref EncodedText path, ref TextBuffer writer )
		{
			return NormalizeUnixPathWithCodePage( ref path, ref writer, EncodedText.DefaultCodePage );
		}

		static public byte NormalizeWindowsPathWithCodePage( ref EncodedText path, ref TextBuffer writer, uint codePage )
		{
			// Windows rules pass platform 0 and Unix rules pass 1 to NormalizePathCore.
			return NormalizePathCore( ref path, ref writer, codePage, 0 );
		}

		static public byte NormalizeUnixPathWithCodePage( ref EncodedText path, ref TextBuffer writer, uint codePage )
		{
			return NormalizePathCore( ref path, ref writer, codePage, 1 );
		}

		static public byte NormalizePathForPlatform( ref EncodedText path, ref TextBuffer writer, uint codePage, uint platform )
		{
			return NormalizePathCore( ref path, ref writer, codePage, platform );
		}

		/// <summary>
		/// Byte length of the root prefix, using case-insensitive comparisons. The drive form needs
		/// letter, colon and separator (3 bytes for C:\ in a single-byte code page), and C: alone
		/// or C:x gives 0. Otherwise one leading separator gives its length and two give twice
		/// that, and a server name after two separators extends the root through the next
		/// separator, so \\server\share gives 9. Empty text gives 0.
		/// </summary>
		static public uint GetWindowsRootLength( ref EncodedText path, uint codePage )
		{
			ref EncodedText separator = ref GetBackslashText( codePage );
			if( path.ByteLength == 0 )
			{
				return 0;
			}
			EncodedText rest = path;
			uint charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
			if( IsLetter( rest.Data, charLength, codePage ) != 0 )
			{
				ref EncodedText colon = ref GetColonText( codePage );
				SkipBytes( ref rest, charLength );
				uint driveRoot = charLength;
				if( rest.ByteLength == 0 )
				{
					return 0;
				}
				// Each check uses a limit equal to the expected text's length, so it only tests
				// whether rest starts with that text.
				if( CompareTextWithCodePage( ref colon, ref rest, colon.ByteLength, 1, codePage ) != 0 )
				{
					return 0;
				}
				SkipBytes( ref rest, colon.ByteLength );
				driveRoot += colon.ByteLength;
				if( rest.ByteLength == 0 )
				{
					return 0;
				}
				if( CompareTextWithCodePage( ref separator, ref rest, separator.ByteLength, 1, codePage ) != 0 )
				{
					return 0;
				}
				driveRoot += separator.ByteLength;
				return driveRoot;
			}
			if( CompareTextWithCodePage( ref separator, ref rest, separator.ByteLength, 1, codePage ) != 0 )
			{
				return 0;
			}
			SkipBytes( ref rest, separator.ByteLength );
			uint root = separator.ByteLength;
			if( rest.ByteLength == 0 )
			{
				return root;
			}
			if( CompareTextWithCodePage( ref separator, ref rest, separator.ByteLength, 1, codePage ) != 0 )
			{
				return root;
			}
			SkipBytes( ref rest, separator.ByteLength );
			root += separator.ByteLength;
			if( rest.ByteLength == 0 )
			{
				return root;
			}
			uint next = FindSubstringIndexWithCodePage( ref rest, ref separator, codePage );
			// With no separator after the server name, the root is just the two leading
			// separators.
			if( next == uint.MaxValue )
			{
				return root;
			}
			root += next + separator.ByteLength;
			return root;
		}

		static public uint GetUnixRootLength( ref EncodedText path, uint codePage )
		{
			// A leading slash is the whole root; a path without one has none.
			ref EncodedText separator = ref GetSlashText( codePage );
			if( path.ByteLength == 0 )
			{
				return 0;
			}
			if( CompareTextWithCodePage( ref separator, ref path, separator.ByteLength, 1, codePage ) == 0 )
			{
				return separator.ByteLength;
			}
			return 0;
		}

		static public uint GetRootLength( ref EncodedText path, uint codePage, uint platform )
		{
			if( platform == 0 )
			{
				return GetWindowsRootLength( ref path, codePage );
			}
			return GetUnixRootLength( ref path, codePage );
		}

		static public byte NormalizePathCore( ref EncodedText path, ref TextBuffer writer, uint codePage, uint platform )
		{
			// Copies the root unchanged, then passes the remainder to NormalizePathTail, marked as
			// relative when there was no root; a root that does not fit in writer returns 0 at
			// once.
			uint rootLength = GetRootLength( ref path, codePage, platform );
			if( AppendBytes( ref writer, ref path, rootLength ) == 0 )
			{
				return 0;
			}
			EncodedText rest = path;
			SkipBytes( ref rest, rootLength );
			byte relative = rootLength == 0 ? (byte) 1 : (byte) 0;
			return NormalizePathTail( ref rest, ref writer, relative, codePage, platform );
		}

		//========================================
		// Relative paths
		//========================================
		static public byte MakeRelativePath( ref EncodedText from, ref EncodedText to, ref TextBuffer writer )
		{
			return MakeRelativePathWithCodePage( ref from, ref to, ref writer, EncodedText.DefaultCodePage );
		}

		static public byte MakeRelativePathWithCodePage( ref EncodedText from, ref EncodedText to, ref TextBuffer writer, uint codePage )
		{
			return MakeRelativePathForPlatform( ref from, ref to, ref writer, codePage, EncodedText.PlatformCode );
		}

		static public byte MakeRelativePathForPlatform( ref EncodedText from, ref EncodedText to, ref TextBuffer writer, uint codePage, uint platform )
		{
			if( platform == 0 )
			{
				return MakeRelativeWindowsPathWithCodePage( ref from, ref to, ref writer, codePage );
			}
			return MakeRelativeUnixPathWithCodePage( ref from, ref to, ref writer, codePage );
		}

		static public byte MakeRelativeWindowsPath( ref EncodedText from, ref EncodedText to, ref TextBuffer writer )
		{
			return MakeRelativeWindowsPathWithCodePage( ref from, ref to, ref writer, EncodedText.DefaultCodePage );
		}

		static public byte MakeRelativeUnixPath( ref EncodedText from, ref EncodedText to, ref TextBuffer writer )
		{
			return MakeRelativeUnixPathWithCodePage( ref from, ref to, ref writer, EncodedText.DefaultCodePage );
		}

		static public byte MakeRelativeWindowsPathWithCodePage( ref EncodedText from, ref EncodedText to, ref TextBuffer writer, uint codePage )
		{
			BufferPosition separator = GetBackslashChar( codePage );
			return MakeRelativePathCore( ref from, ref to, ref writer, ref GetBackslashText( codePage ), separator, 3, 1, codePage );
		}

		static public byte MakeRelativeUnixPathWithCodePage( ref EncodedText from, ref EncodedText to, ref TextBuffer writer, uint codePage )
		{
			BufferPosition separator = GetSlashChar( codePage );
			return MakeRelativePathCore( ref from, ref to, ref writer, ref GetSlashText( codePage ), separator, 1, 0, codePage );
		}

		/// <summary>
		/// Builds the path from from to to in writer, replacing its contents. The first skip
		/// characters of each path are dropped without comparison. Leading components are then
		/// removed while both sides have a separator at the same byte offset and the text before it
		/// compares equal, with ignoreCase set per platform. Every separator left in from writes
		/// the parent text and a separator, and the rest of to follows. C:\a\x\f to C:\a\y\g gives
		/// the parent text, a backslash, then y\g.
		/// </summary>
		static public byte MakeRelativePathCore( ref EncodedText from, ref EncodedText to, ref TextBuffer writer, ref EncodedText separatorText, BufferPosition separator, uint skip, byte ignoreCase, uint codePage )
		{
			ref EncodedText parent = ref GetParentText( codePage );
			EncodedText left = from;
			EncodedText right = to;
			for( uint index = 0; index < skip; index++ )
			{
				uint leftLength = GetCharacterLengthWithCodePage( from.Data, codePage );
				uint rightLength = GetCharacterLengthWithCodePage( to.Data, codePage );
				left.Data = BufferPosition.Advance( ref left.Data, (int) leftLength );
				left.ByteLength -= leftLength;
				right.Data = BufferPosition.Advance( ref right.Data, (int) rightLength );
				right.ByteLength -= rightLength;
			}
			writer.ValidLength = 0;
			while( true )
			{
				BufferPosition leftStop = BufferPosition.CastFromValue( null );
				uint leftFound = FindChar( left.Data, left.ByteLength, separator, 1, leftStop, codePage );
				BufferPosition rightStop = BufferPosition.CastFromValue( null );
				uint rightFound = FindChar( right.Data, right.ByteLength, separator, 1, rightStop, codePage );
				// When from has no separator left, what remains of to is the whole answer: C:\a\b
				// to C:\a\c\d gives c\d, because from's last component adds no parent step.
				if( leftFound == uint.MaxValue )
				{
					return AppendSegment( ref writer, ref right );
				}
				// Components differ when only one side has a separator, when the separators fall
				// at different byte offsets, or when the text before them differs.
				if( rightFound == uint.MaxValue || leftFound != rightFound ||
					CompareTextWithCodePage( ref left, ref right, leftFound, ignoreCase, codePage ) != 0 )
				{
					while( true )
					{
						BufferPosition stop = BufferPosition.CastFromValue( null );
						leftFound = FindChar( left.Data, left.ByteLength, separator, 1, stop, codePage );
						if( leftFound == uint.MaxValue )
						{
							break;
						}
						if( AppendSegment( ref writer, ref parent ) == 0 )
						{
							return 0;
						}
						if( AppendCharWithCodePage( ref writer, separator, codePage ) == 0 )
						{
							return 0;
						}
						// Each parent step uses up one component of from together with its
						// separator.
						left.Data = BufferPosition.Advance( ref left.Data, (int) ( leftFound + separatorText.ByteLength ) );
						left.ByteLength -= leftFound + separatorText.ByteLength;
					}
					if( AppendSegment( ref writer, ref right ) == 0 )
					{
						return 0;
					}
					return 1;
				}
				// Equal components are removed from both sides together with their separators.
				left.Data = BufferPosition.Advance( ref left.Data, (int) ( leftFound + separatorText.ByteLength ) );
				left.ByteLength -= leftFound + separatorText.ByteLength;
				right.Data = BufferPosition.Advance( ref right.Data, (int) ( rightFound + separatorText.ByteLength ) );
				right.ByteLength -= rightFound + separatorText.ByteLength;
			}
		}

		//========================================
		// Drive comparison
		//========================================
		static public byte SameDrive( ref EncodedText first, ref EncodedText second )
		{
			// Only Windows paths carry a drive, so every other platform reports the same drive.
			if( EncodedText.PlatformCode == 0 )
			{
				return SameWindowsDrive( ref first, ref second );
			}
			return 1;
		}

		static public byte SameDriveWithCodePage( ref EncodedText first, ref EncodedText second, uint codePage )
		{
			if( EncodedText.PlatformCode == 0 )
			{
				return SameWindowsDriveWithCodePage( ref first, ref second, codePage );
			}
			return SameUnixDriveWithCodePage( ref first, ref second, codePage );
		}

		static public byte SameWindowsDrive( ref EncodedText first, ref EncodedText second )
		{
			return SameWindowsDriveWithCodePage( ref first, ref second, EncodedText.DefaultCodePage );
		}

		static public byte SameUnixDrive( ref EncodedText first, ref EncodedText second )
		{
			return 1;
		}

		/// <summary>
		/// Compares only the first character of each path, case-insensitively, so c:\x and C:\y
		/// give 1; both texts must be non-empty because the first character is read without a
		/// length check.
		/// </summary>
		static public byte SameWindowsDriveWithCodePage( ref EncodedText first, ref EncodedText second, uint codePage )
		{
			uint firstLength = GetCharacterLengthWithCodePage( first.Data, codePage );
			uint secondLength = GetCharacterLengthWithCodePage( second.Data, codePage );
			return CompareChars( first.Data, firstLength, second.Data, secondLength, 1, codePage ) == 0 ? (byte) 1 : (byte) 0;
		}

		static public byte SameUnixDriveWithCodePage( ref EncodedText first, ref EncodedText second, uint codePage )
		{
			return 1;
		}

		//========================================
		// Path validity
		//========================================
		static public byte IsValidPath( ref EncodedText path )
		{
			return IsValidPathWithCodePage( ref path, EncodedText.DefaultCodePage );
		}

		static public byte IsValidPathWithCodePage( ref EncodedText path, uint codePage )
		{
			if( EncodedText.PlatformCode == 0 )
			{
				return IsValidWindowsPathWithCodePage( ref path, codePage );
			}
			return IsValidUnixPathWithCodePage( ref path, codePage );
		}

		static public byte IsValidWindowsPath( ref EncodedText path )
		{
			return IsValidWindowsPathWithCodePage( ref path, EncodedText.DefaultCodePage );
		}

		static public byte IsValidUnixPath( ref EncodedText path )
		{
			return IsValidUnixPathWithCodePage( ref path, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Empty text is valid. A leading letter and colon must be followed by a separator, and
		/// only the part after it is checked; any other start, including a letter without a colon,
		/// is checked whole. The checked part fails when it holds a character from the invalid set,
		/// starts with a separator, or contains the forbidden sequence. C:\ is valid, C: and C:x
		/// are not, and \x fails.
		/// </summary>
		static public byte IsValidWindowsPathWithCodePage( ref EncodedText path, uint codePage )
		{
			uint charLength;
			ref EncodedText invalidChars = ref GetInvalidWindowsChars( codePage );
			ref EncodedText forbidden = ref GetWindowsForbiddenSequence( codePage );
			ref EncodedText separator = ref GetBackslashText( codePage );
			EncodedText rest = path;
			EncodedText check = path;
			if( rest.ByteLength == 0 )
			{
				return 1;
			}
			charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
			if( IsLetter( rest.Data, charLength, codePage ) != 0 )
			{
				rest.Data = BufferPosition.Advance( ref rest.Data, (int) charLength );
				rest.ByteLength -= charLength;
				if( rest.ByteLength > 0 )
				{
					ref EncodedText colon = ref GetColonText( codePage );
					charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
					if( CompareChars( rest.Data, charLength, colon.Data, colon.ByteLength, 0, codePage ) == 0 )
					{
						rest.Data = BufferPosition.Advance( ref rest.Data, (int) charLength );
						rest.ByteLength -= charLength;
						if( rest.ByteLength == 0 )
						{
							return 0;
						}
						charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
						if( CompareChars( rest.Data, charLength, separator.Data, separator.ByteLength, 0, codePage ) != 0 )
						{
							return 0;
						}
						rest.Data = BufferPosition.Advance( ref rest.Data, (int) charLength );
						rest.ByteLength -= charLength;
						check = rest;
					}
				}
			}
			if( check.ByteLength == 0 )
			{
				return 1;
			}
			if( FindFirstOfSetWithCodePage( ref check, ref invalidChars, codePage ) != uint.MaxValue )
			{
				return 0;
			}
			charLength = GetCharacterLengthWithCodePage( check.Data, codePage );
			if( CompareChars( check.Data, charLength, separator.Data, separator.ByteLength, 0, codePage ) == 0 )
			{
				return 0;
			}
			if( FindSubstringIndexWithCodePage( ref check, ref forbidden, codePage ) != uint.MaxValue )
			{
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Empty text is valid; otherwise the path fails on any character from the invalid set or
		/// on the forbidden sequence, and a leading slash is allowed.
		/// </summary>
		static public byte IsValidUnixPathWithCodePage( ref EncodedText path, uint codePage )
		{
			ref EncodedText invalidChars = ref GetInvalidUnixChars( codePage );
			ref EncodedText forbidden = ref GetUnixForbiddenSequence( codePage );
			EncodedText check = path;
			if( check.ByteLength == 0 )
			{
				return 1;
			}
			if( FindFirstOfSetWithCodePage( ref check, ref invalidChars, codePage ) != uint.MaxValue )
			{
				return 0;
			}
			if( FindSubstringIndexWithCodePage( ref check, ref forbidden, codePage ) != uint.MaxValue )
			{
				return 0;
			}
			return 1;
		}

		//========================================
		// Absolute paths
		//========================================
		static public byte IsAbsolutePath( ref EncodedText path )
		{
			return IsAbsolutePathForPlatform( ref path, EncodedText.DefaultCodePage, EncodedText.PlatformCode );
		}

		static public byte IsAbsoluteWindowsPath( ref EncodedText path )
		{
			return IsAbsoluteWindowsPathWithCodePage( ref path, EncodedText.DefaultCodePage );
		}

		static public byte IsAbsoluteUnixPath( ref EncodedText path )
		{
			return IsAbsoluteUnixPathWithCodePage( ref path, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// A path is absolute only in drive form, with letter, colon and separator as its first
		/// three characters; a path starting with a separator, such as \\server\share, gives 0.
		/// </summary>
		static public byte IsAbsoluteWindowsPathWithCodePage( ref EncodedText path, uint codePage )
		{
			ref EncodedText separator = ref GetBackslashText( codePage );
			EncodedText rest = path;
			if( rest.ByteLength == 0 )
			{
				return 0;
			}
			uint charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
			if( IsLetter( rest.Data, charLength, codePage ) == 0 )
			{
				return 0;
			}
			rest.Data = BufferPosition.Advance( ref rest.Data, (int) charLength );
			rest.ByteLength -= charLength;
			if( rest.ByteLength == 0 )
			{
				return 0;
			}
			ref EncodedText colon = ref GetColonText( codePage );
			charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
			if( CompareChars( rest.Data, charLength, colon.Data, colon.ByteLength, 0, codePage ) != 0 )
			{
				return 0;
			}
			rest.Data = BufferPosition.Advance( ref rest.Data, (int) charLength );
			rest.ByteLength -= charLength;
			if( rest.ByteLength == 0 )
			{
				return 0;
			}
			charLength = GetCharacterLengthWithCodePage( rest.Data, codePage );
			return CompareChars( rest.Data, charLength, separator.Data, separator.ByteLength, 0, codePage ) == 0 ? (byte) 1 : (byte) 0;
		}

		/// <summary>
		/// A path is absolute when its first character is a slash; it must be non-empty, because
		/// that character is read without a check.
		/// </summary>
		static public byte IsAbsoluteUnixPathWithCodePage( ref EncodedText path, uint codePage )
		{
			ref EncodedText separator = ref GetSlashText( codePage );
			uint charLength = GetCharacterLengthWithCodePage( path.Data, codePage );
			return CompareChars( path.Data, charLength, separator.Data, separator.ByteLength, 0, codePage ) == 0 ? (byte) 1 : (byte) 0;
		}

		static public byte IsAbsolutePathForPlatform( ref EncodedText path, uint codePage, uint platform )
		{
			if( platform == 0 )
			{
				return IsAbsoluteWindowsPathWithCodePage( ref path, codePage );
			}
			return IsAbsoluteUnixPathWithCodePage( ref path, codePage );
		}

		//========================================
		// Path comparison
		//========================================
		static public int ComparePaths( ref EncodedText first, ref EncodedText second )
		{
			if( EncodedText.PlatformCode == 0 )
			{
				return CompareWindowsPaths( ref first, ref second );
			}
			return CompareUnixPaths( ref first, ref second );
		}

		static public int CompareWindowsPaths( ref EncodedText first, ref EncodedText second )
		{
			return CompareWindowsPathsWithCodePage( ref first, ref second, EncodedText.DefaultCodePage );
		}

		static public int CompareUnixPaths( ref EncodedText first, ref EncodedText second )
		{
			return CompareUnixPathsWithCodePage( ref first, ref second, EncodedText.DefaultCodePage );
		}

		static public int ComparePathsWithCodePage( ref EncodedText first, ref EncodedText second, uint codePage )
		{
			if( EncodedText.PlatformCode == 0 )
			{
				return CompareWindowsPathsWithCodePage( ref first, ref second, codePage );
			}
			return CompareUnixPathsWithCodePage( ref first, ref second, codePage );
		}

		/// <summary>
		/// Whole-text comparison with no limit. The Windows form folds ASCII case and the Unix form
		/// does not, and separators are not normalised, so a/b and a\b differ on both.
		/// </summary>
		static public int CompareWindowsPathsWithCodePage( ref EncodedText first, ref EncodedText second, uint codePage )
		{
			return CompareTextWithCodePage( ref first, ref second, uint.MaxValue, 1, codePage );
		}

		static public int CompareUnixPathsWithCodePage( ref EncodedText first, ref EncodedText second, uint codePage )
		{
			return CompareTextWithCodePage( ref first, ref second, uint.MaxValue, 0, codePage );
		}

		//========================================
		// Path combination
		//========================================
		static public byte CombinePaths( ref EncodedText first, ref EncodedText second, ref TextBuffer work, ref TextBuffer output )
		{
			return CombinePathsForPlatform( ref first, ref second, ref work, ref output, EncodedText.DefaultCodePage, EncodedText.PlatformCode );
		}

		static public byte CombinePathsWithCodePage( ref EncodedText first, ref EncodedText second, ref TextBuffer work, ref TextBuffer output, uint codePage )
		{
			return CombinePathsForPlatform( ref first, ref second, ref work, ref output, codePage, EncodedText.PlatformCode );
		}

		/// <summary>
		/// Lets each input keep its own code page while the result uses codePage; the other forms
		/// use one code page for all three.
		/// </summary>
		static public byte CombinePathsAcross( ref EncodedText first, uint firstCodePage, ref EncodedText second, uint secondCodePage, ref TextBuffer work, ref TextBuffer output, uint codePage )
		{
			return CombinePathsCore( ref first, firstCodePage, ref second, secondCodePage, ref work, ref output, codePage, EncodedText.PlatformCode );
		}

		static public byte CombinePathsForPlatform( ref EncodedText first, ref EncodedText second, ref TextBuffer work, ref TextBuffer output, uint codePage, uint platform )
		{
			return CombinePathsCore( ref first, codePage, ref second, codePage, ref work, ref output, codePage, platform );
		}

		//========================================
		// Encoding conversion
		//========================================
		static public Encoding GetEncodingOrUtf8( string name )
		{
			// The exception fallbacks make unconvertible input throw instead of being replaced. An
			// unknown name falls back to UTF-8 with the same strict fallbacks, so such a
			// conversion then runs as UTF-8.
			try
			{
				return Encoding.GetEncoding( name, new EncoderExceptionFallback(), new DecoderExceptionFallback() );
			}
			catch
			{
				return Encoding.GetEncoding( "utf-8", new EncoderExceptionFallback(), new DecoderExceptionFallback() );
			}
		}

		static public uint ConvertShiftJisToEucJp( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEncoding( ref text, "shift_jis", ref output, "euc-jp" );
		}

		static public uint ConvertShiftJisToUtf8( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEncoding( ref text, "shift_jis", ref output, "utf-8" );
		}

		static public uint ConvertEucJpToShiftJis( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEncoding( ref text, "euc-jp", ref output, "shift_jis" );
		}

		static public uint ConvertEucJpToUtf8( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEncoding( ref text, "euc-jp", ref output, "utf-8" );
		}

		static public uint ConvertUtf8ToShiftJis( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEncoding( ref text, "utf-8", ref output, "shift_jis" );
		}

		static public uint ConvertUtf8ToEucJp( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEncoding( ref text, "utf-8", ref output, "euc-jp" );
		}

		static public uint ConvertShiftJisToUtf32Le( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertShiftJisToUtf32( ref text, ref output, 1 );
		}

		static public uint ConvertShiftJisToUtf32Be( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertShiftJisToUtf32( ref text, ref output, 0 );
		}

		/// <summary>
		/// managed selects the .NET Encoding path, where UTF32Encoding gets the byte order and no
		/// byte-order mark, and any exception gives uint.MaxValue; otherwise DecodeNativeToUtf32
		/// does the work. ConvertShiftJisToUtf32 passes 0 and ConvertShiftJisToUtf32Managed passes
		/// 1.
		/// </summary>
		static public uint ConvertShiftJisToUtf32Core( ref EncodedText text, ref TextBuffer output, byte littleEndian, byte managed )
		{
			if( managed != 0 )
			{
				try
				{
					Encoding source = GetEncodingOrUtf8( "shift_jis" );
					bool bigEndian = littleEndian == 0;
					return ConvertWithEncodings( ref text, source, ref output, new UTF32Encoding( bigEndian, false ) );
				}
				catch
				{
					return uint.MaxValue;
				}
			}
			return DecodeNativeToUtf32( ref text, ref output, littleEndian, "shift_jis" );
		}

		static public uint ConvertShiftJisToUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertShiftJisToUtf32Core( ref text, ref output, littleEndian, 0 );
		}

		static public uint ConvertShiftJisToUtf32Managed( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertShiftJisToUtf32Core( ref text, ref output, littleEndian, 1 );
		}

		static public uint ConvertUtf32LeToShiftJis( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf32ToShiftJis( ref text, ref output, 1 );
		}

		static public uint ConvertUtf32BeToShiftJis( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf32ToShiftJis( ref text, ref output, 0 );
		}

		/// <summary>
		/// The reverse direction, with the same managed switch and failure value; the EUC-JP cores
		/// below follow the same pattern.
		/// </summary>
		static public uint ConvertUtf32ToShiftJisCore( ref EncodedText text, ref TextBuffer output, byte littleEndian, byte managed )
		{
			if( managed != 0 )
			{
				try
				{
					Encoding target = GetEncodingOrUtf8( "shift_jis" );
					bool bigEndian = littleEndian == 0;
					return ConvertWithEncodings( ref text, new UTF32Encoding( bigEndian, false ), ref output, target );
				}
				catch
				{
					return uint.MaxValue;
				}
			}
			return EncodeNativeFromUtf32( ref text, ref output, littleEndian, "shift_jis" );
		}

		static public uint ConvertUtf32ToShiftJis( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf32ToShiftJisCore( ref text, ref output, littleEndian, 0 );
		}

		static public uint ConvertUtf32ToShiftJisManaged( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf32ToShiftJisCore( ref text, ref output, littleEndian, 1 );
		}

		static public uint ConvertEucJpToUtf32Le( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEucJpToUtf32( ref text, ref output, 1 );
		}

		static public uint ConvertEucJpToUtf32Be( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertEucJpToUtf32( ref text, ref output, 0 );
		}

		static public uint ConvertEucJpToUtf32Core( ref EncodedText text, ref TextBuffer output, byte littleEndian, byte managed )
		{
			if( managed != 0 )
			{
				try
				{
					Encoding source = GetEncodingOrUtf8( "euc-jp" );
					bool bigEndian = littleEndian == 0;
					return ConvertWithEncodings( ref text, source, ref output, new UTF32Encoding( bigEndian, false ) );
				}
				catch
				{
					return uint.MaxValue;
				}
			}
			return DecodeNativeToUtf32( ref text, ref output, littleEndian, "euc-jp" );
		}

		static public uint ConvertEucJpToUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertEucJpToUtf32Core( ref text, ref output, littleEndian, 0 );
		}

		static public uint ConvertEucJpToUtf32Managed( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertEucJpToUtf32Core( ref text, ref output, littleEndian, 1 );
		}

		static public uint ConvertUtf32LeToEucJp( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf32ToEucJp( ref text, ref output, 1 );
		}

		static public uint ConvertUtf32BeToEucJp( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf32ToEucJp( ref text, ref output, 0 );
		}

		static public uint ConvertUtf32ToEucJpCore( ref EncodedText text, ref TextBuffer output, byte littleEndian, byte managed )
		{
			if( managed != 0 )
			{
				try
				{
					Encoding target = GetEncodingOrUtf8( "euc-jp" );
					bool bigEndian = littleEndian == 0;
					return ConvertWithEncodings( ref text, new UTF32Encoding( bigEndian, false ), ref output, target );
				}
				catch
				{
					return uint.MaxValue;
				}
			}
			return EncodeNativeFromUtf32( ref text, ref output, littleEndian, "euc-jp" );
		}

		static public uint ConvertUtf32ToEucJp( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf32ToEucJpCore( ref text, ref output, littleEndian, 0 );
		}

		static public uint ConvertUtf32ToEucJpManaged( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf32ToEucJpCore( ref text, ref output, littleEndian, 1 );
		}

		static public uint ConvertUtf8ToUtf32Le( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf8ToUtf32( ref text, ref output, 1 );
		}

		static public uint ConvertUtf8ToUtf32Be( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf8ToUtf32( ref text, ref output, 0 );
		}

		static public uint ConvertUtf8ToUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf8ToUtf32Core( ref text, ref output, littleEndian, 0 );
		}

		static public uint ConvertUtf8ToUtf32Managed( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf8ToUtf32Core( ref text, ref output, littleEndian, 1 );
		}

		static public uint ConvertUtf32LeToUtf8( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf32ToUtf8( ref text, ref output, 1 );
		}

		static public uint ConvertUtf32BeToUtf8( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertUtf32ToUtf8( ref text, ref output, 0 );
		}

		static public uint ConvertUtf32ToUtf8( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf32ToUtf8Core( ref text, ref output, littleEndian, 0 );
		}

		static public uint ConvertUtf32ToUtf8Managed( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertUtf32ToUtf8Core( ref text, ref output, littleEndian, 1 );
		}

		static public uint ConvertToUtf32Le( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertToUtf32( ref text, ref output, 1 );
		}

		static public uint ConvertToUtf32Be( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertToUtf32( ref text, ref output, 0 );
		}

		static public uint ConvertToUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertToUtf32ByCodePage( ref text, ref output, littleEndian, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Picks the source decoder by code page: 0 is Shift_JIS, 1 EUC-JP, 3 and 4 UTF-16 little
		/// and big endian, and 5 and 6 UTF-32 little and big endian. Every other value, 2 included,
		/// goes to UTF-8, and littleEndian always describes the UTF-32 output.
		/// </summary>
		static public uint ConvertToUtf32ByCodePage( ref EncodedText text, ref TextBuffer output, byte littleEndian, uint codePage )
		{
			if( codePage == 0 )
			{
				return ConvertShiftJisToUtf32( ref text, ref output, littleEndian );
			}
			if( codePage == 1 )
			{
				return ConvertEucJpToUtf32( ref text, ref output, littleEndian );
			}
			if( codePage == 3 )
			{
				return ConvertUtf16Utf32( ref text, 1, ref output, littleEndian );
			}
			if( codePage == 4 )
			{
				return ConvertUtf16Utf32( ref text, 0, ref output, littleEndian );
			}
			if( codePage == 5 )
			{
				return ReorderUtf32Input( ref text, 1, ref output, littleEndian );
			}
			if( codePage == 6 )
			{
				return ReorderUtf32Input( ref text, 0, ref output, littleEndian );
			}
			return ConvertUtf8ToUtf32( ref text, ref output, littleEndian );
		}

		static public uint ConvertFromUtf32Le( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertFromUtf32( ref text, ref output, 1 );
		}

		static public uint ConvertFromUtf32Be( ref EncodedText text, ref TextBuffer output )
		{
			return ConvertFromUtf32( ref text, ref output, 0 );
		}

		static public uint ConvertFromUtf32( ref EncodedText text, ref TextBuffer output, byte littleEndian )
		{
			return ConvertFromUtf32ByCodePage( ref text, ref output, littleEndian, EncodedText.DefaultCodePage );
		}

		/// <summary>
		/// Mirror of ConvertToUtf32ByCodePage: here the code page names the target encoding and
		/// littleEndian describes the UTF-32 input.
		/// </summary>
		static public uint ConvertFromUtf32ByCodePage( ref EncodedText text, ref TextBuffer output, byte littleEndian, uint codePage )
		{
			if( codePage == 0 )
			{
				return ConvertUtf32ToShiftJis( ref text, ref output, littleEndian );
			}
			if( codePage == 1 )
			{
				return ConvertUtf32ToEucJp( ref text, ref output, littleEndian );
			}
			if( codePage == 3 )
			{
				return ConvertUtf16Utf32( ref text, 1, ref output, littleEndian );
			}
			if( codePage == 4 )
			{
				return ConvertUtf16Utf32( ref text, 0, ref output, littleEndian );
			}
			if( codePage == 5 )
			{
				return ReorderUtf32Output( ref text, 1, ref output, littleEndian );
			}
			if( codePage == 6 )
			{
				return ReorderUtf32Output( ref text, 0, ref output, littleEndian );
			}
			return ConvertUtf32ToUtf8( ref text, ref output, littleEndian );
		}

		//========================================
		// Indexed texts
		//========================================
		static public BufferPosition GetTerminatorText( uint codePage )
		{
			return GetNullTerminator( codePage );
		}

		static public ref EncodedText GetDotTextByIndex( uint index )
		{
			return ref GetDotText( index );
		}

		static public ref EncodedText GetTextTableBByIndex( uint index )
		{
			return ref GetTextTableB( index );
		}

		static public ref EncodedText GetParentTextByIndex( uint index )
		{
			return ref GetParentText( index );
		}

		static public uint AppendIndexedText( uint index, ref TextBuffer writer, uint codePage )
		{
			// Code pages 0, 1 and 2 share the single-byte writer, and 3 to 6 use the wide writers
			// with their byte order; any other value returns uint.MaxValue without writing.
			if( codePage == 0 || codePage == 1 || codePage == 2 )
			{
				return AppendIndexedAscii( index, ref writer );
			}
			if( codePage == 3 )
			{
				return AppendIndexedUtf16( index, ref writer, 1 );
			}
			if( codePage == 4 )
			{
				return AppendIndexedUtf16( index, ref writer, 0 );
			}
			if( codePage == 5 )
			{
				return AppendIndexedUtf32( index, ref writer, 1 );
			}
			if( codePage == 6 )
			{
				return AppendIndexedUtf32( index, ref writer, 0 );
			}
			return uint.MaxValue;
		}

		/// <summary>
		/// Copies the terminator to the start of buffer with no capacity check, so buffer must have
		/// room for its length.
		/// </summary>
		static public void WriteTerminator( BufferSpan buffer, uint codePage )
		{
			BufferPosition terminator = GetNullTerminator( codePage );
			uint length = GetCharLengthFunction( codePage ).Invoke( terminator );
			BufferSpan.Copy( ref terminator, ref buffer, (int) length );
		}

		/// <summary>
		/// Compares the terminator's length in bytes at the start of text with the terminator
		/// itself.
		/// </summary>
		static public byte IsTerminator( BufferPosition text, uint codePage )
		{
			BufferPosition terminator = GetNullTerminator( codePage );
			uint length = GetCharLengthFunction( codePage ).Invoke( terminator );
			return BufferPosition.Compare( ref text, ref terminator, (int) length ) == 0 ? (byte) 1 : (byte) 0;
		}

		//========================================
		// Template formatting
		//========================================
		static public byte FormatTemplate( ref TextBuffer writer, uint targetCodePage, BufferPosition template, uint codePage, params object[] arguments )
		{
			// Formats template, read in codePage, into writer in targetCodePage and ends with a
			// terminator that ValidLength does not count. Literal runs are converted as they are
			// copied, and %% writes one percent. A width, optionally starting with 0 for zero
			// padding, may sit between % and the specifier, and only u, x and X use it. Arguments
			// are taken in order and unboxed to exact types, so a wrong type throws
			// InvalidCastException and too few arguments throw IndexOutOfRangeException.
			uint argumentIndex = 0;
			uint parsedWidth = 0;
			uint conversion = 0;
			EncodedText rest = default( EncodedText );
			EncodedText literal = default( EncodedText );
			EncodedText percent = new EncodedText( "%", 2u );
			EncodedText specifiers = new EncodedText( "dicCouxXeEfFgGaAsSpwt", 2u );
			EncodedText signedSpecifiers = new EncodedText( "di", 2u );
			EncodedText unsignedSpecifiers = new EncodedText( "uxX", 2u );
			EncodedText textSpecifier = new EncodedText( "s", 2u );
			EncodedText wideSpecifier = new EncodedText( "w", 2u );
			EncodedText encodedSpecifier = new EncodedText( "t", 2u );
			EncodedText zero = new EncodedText( "0", 2u );
			InitSegment( ref rest, template, codePage );
			while( true )
			{
				byte zeroPad = 0;
				int width = -1;
				// The template ends when nothing remains, and the terminator is then added.
				if( rest.ByteLength == 0 )
				{
					return AppendTerminatorWithCodePage( ref writer, targetCodePage ) == 0 ? (byte) 0 : (byte) 1;
				}
				// With no further percent sign, the rest is copied and the terminator added.
				uint found = FindFirstIndexWithCodePage( ref rest, percent.Data, codePage );
				if( found == uint.MaxValue )
				{
					if( AppendConverted( ref rest, codePage, ref writer, targetCodePage ) == uint.MaxValue )
					{
						return 0;
					}
					return AppendTerminatorWithCodePage( ref writer, targetCodePage ) == 0 ? (byte) 0 : (byte) 1;
				}
				SetText( ref literal, rest.Data, found );
				if( AppendConverted( ref literal, codePage, ref writer, targetCodePage ) == uint.MaxValue )
				{
					return 0;
				}
				// The literal before % has been copied, so both it and the % are skipped.
				SkipBytes( ref rest, found + percent.ByteLength );
				// A percent sign directly after another writes one percent sign and continues
				// after both.
				if( CompareTextWithCodePage( ref rest, ref percent, percent.ByteLength, 0, codePage ) == 0 )
				{
					if( AppendConverted( ref percent, 0, ref writer, targetCodePage ) == uint.MaxValue )
					{
						return 0;
					}
					SkipBytes( ref rest, percent.ByteLength );
					continue;
				}
				// The first character from the full specifier set ends the field; letters that no
				// branch below handles, such as c or f, end formatting with 0.
				found = FindFirstOfSetWithCodePage( ref rest, ref specifiers, codePage );
				if( found == uint.MaxValue )
				{
					return 0;
				}
				if( found != 0 )
				{
					EncodedText widthText = default( EncodedText );
					widthText.Data = rest.Data;
					widthText.ByteLength = found;
					// For %04x the width text is 04: the leading 0 sets zero padding and the
					// remaining 4 is parsed as the width. A width of only 0 leaves nothing to
					// parse and fails.
					if( CompareTextWithCodePage( ref widthText, ref zero, zero.ByteLength, 0, codePage ) == 0 )
					{
						zeroPad = 1;
						SkipBytes( ref widthText, zero.ByteLength );
					}
					if( widthText.ByteLength == 0 )
					{
						return 0;
					}
					if( TryParseUInt32WithCodePage( ref widthText, ref parsedWidth, codePage ) == 0 )
					{
						return 0;
					}
					width = (int) parsedWidth;
				}
				SkipBytes( ref rest, found );
				// found now holds the specifier character's length, used to skip it once the
				// argument is written.
				found = GetCharacterLengthWithCodePage( rest.Data, codePage );
				if( StartsWithAnyOf( ref rest, ref signedSpecifiers, 0, 0u ) != 0 )
				{
					// d and i take an int argument, and any width is ignored for them.
					object argument = arguments[ (int) argumentIndex ];
					argumentIndex++;
					int value = (int) argument;
					if( WriteSignedInt32( ref writer, value, targetCodePage ) == 0 )
					{
						return 0;
					}
					SkipBytes( ref rest, found );
				}
				else if( StartsWithAnyOfIndexed( ref rest, ref unsignedSpecifiers, 0, ref conversion, codePage ) != 0 )
				{
					object argument = arguments[ (int) argumentIndex ];
					argumentIndex++;
					uint value = (uint) argument;
					uint radix;
					byte upperCase;
					// conversion is set by StartsWithAnyOfIndexed: 0 gives decimal, 1 lower-case
					// hexadecimal and any other value upper-case hexadecimal.
					if( conversion == 0 )
					{
						radix = 10;
						upperCase = 0;
					}
					else if( conversion == 1 )
					{
						radix = 16;
						upperCase = 0;
					}
					else
					{
						radix = 16;
						upperCase = 1;
					}
					if( WriteFormattedInteger( ref writer, value, zeroPad, width, radix, upperCase, targetCodePage ) == 0 )
					{
						return 0;
					}
					SkipBytes( ref rest, found );
				}
				else if( StartsWithAnyOf( ref rest, ref textSpecifier, 0, codePage ) != 0 )
				{
					// s takes two arguments, a BufferPosition to terminated text and then its code
					// page as a uint, and the text is converted into the target code page.
					object data = arguments[ (int) argumentIndex ];
					argumentIndex++;
					object dataCodePage = arguments[ (int) argumentIndex ];
					argumentIndex++;
					uint argumentCodePage = (uint) dataCodePage;
					EncodedText argumentText = default( EncodedText );
					// InitSegment measures the argument up to its own code page's terminator
					// before conversion.
					InitSegment( ref argumentText, (BufferPosition) data, argumentCodePage );
					if( AppendConverted( ref argumentText, argumentCodePage, ref writer, targetCodePage ) == uint.MaxValue )
					{
						return 0;
					}
					SkipBytes( ref rest, found );
				}
				else if( StartsWithAnyOf( ref rest, ref wideSpecifier, 0, codePage ) != 0 )
				{
					// w takes a long and writes it in decimal, with a minus sign when negative.
					object argument = arguments[ (int) argumentIndex ];
					argumentIndex++;
					long value = (long) argument;
					if( WriteSignedInt64( ref writer, value, targetCodePage ) == 0 )
					{
						return 0;
					}
					SkipBytes( ref rest, found );
				}
				else if( StartsWithAnyOf( ref rest, ref encodedSpecifier, 0, codePage ) != 0 )
				{
					// t takes an already measured EncodedText and its code page as a uint, so no
					// terminator is looked for.
					object data = arguments[ (int) argumentIndex ];
					argumentIndex++;
					object dataCodePage = arguments[ (int) argumentIndex ];
					argumentIndex++;
					EncodedText argumentText = (EncodedText) data;
					uint argumentCodePage = (uint) dataCodePage;
					if( AppendConverted( ref argumentText, argumentCodePage, ref writer, targetCodePage ) == uint.MaxValue )
					{
						return 0;
					}
					SkipBytes( ref rest, found );
				}
				else
				{
					return 0;
				}
			}
		}

		static public byte FormatTemplateWithArgs( ref TextBuffer writer, uint targetCodePage, BufferPosition template, uint codePage, params object[] arguments )
		{
			// Forwards the same params array without repacking it.
			return FormatTemplate( ref writer, targetCodePage, template, codePage, arguments );
		}
	}
}
