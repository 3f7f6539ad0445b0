/*
 * Managed wrappers over kernel32 file and device calls that stage data in temporary byte arrays.
 * Outgoing data is copied out of a BufferPosition into a new array before the call. Received bytes
 * are copied into the caller's BufferSpan only after the call succeeds.
 */
using System;
using System.Runtime.InteropServices;
using Buffers;

namespace Native
{
	internal partial class FileNative
	{
		/// <summary>
		/// SetLastError lets a failed call's Win32 error code be read afterwards through
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport( "kernel32.dll", EntryPoint = "ReadFile", SetLastError = true )]
		static extern bool ReadFile( IntPtr handle, byte[] buffer, uint count, ref uint read, IntPtr overlapped );

		[DllImport( "kernel32.dll", EntryPoint = "WriteFile", SetLastError = true )]
		static extern bool WriteFile( IntPtr handle, byte[] buffer, uint count, ref uint written, IntPtr overlapped );

		/// <summary>
		/// SetFilePointer takes a 64-bit distance split into a low int and a high part passed by
		/// reference.
		/// </summary>
		[DllImport( "kernel32.dll", EntryPoint = "SetFilePointer", SetLastError = true )]
		static extern uint MoveFilePointer( IntPtr handle, int distanceLow, ref int distanceHigh, uint moveMethod );

		[DllImport( "kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true )]
		static extern bool DeviceIoControl( IntPtr handle, uint code, byte[] input, uint inputSize, byte[] output, uint outputSize, ref uint returned, IntPtr overlapped );

		static byte[] ToBytes( BufferPosition data, uint length )
		{
			byte[] bytes = new byte[ length ];
			BufferSpan target = new BufferSpan( new ByteArrayBuffer( bytes ), 0 );
			BufferSpan.Copy( ref data, ref target, (int) length );
			return bytes;
		}

		static void FromBytes( byte[] bytes, uint length, BufferSpan buffer )
		{
			BufferPosition source = new BufferPosition( new ByteArrayBuffer( bytes ), 0 );
			BufferSpan.Copy( ref source, ref buffer, (int) length );
		}

		static public bool ReadFileRaw( IntPtr handle, BufferSpan buffer, uint length, ref uint transferred, IntPtr overlapped )
		{
			byte[] bytes = new byte[ length ];
			// Only the reported count is copied back: a read that returns 200 of 512 bytes leaves
			// the rest of the caller's buffer as it was, and a failed read copies nothing.
			bool done = ReadFile( handle, bytes, length, ref transferred, overlapped );
			if( done )
			{
				FromBytes( bytes, transferred, buffer );
			}
			return done;
		}

		static public bool WriteFileRaw( IntPtr handle, BufferPosition data, uint length, ref uint transferred, IntPtr overlapped )
		{
			return WriteFile( handle, ToBytes( data, length ), length, ref transferred, overlapped );
		}

		static public bool DeviceIoControlRaw( IntPtr handle, uint code, BufferPosition input, uint inputSize, BufferSpan output, uint outputSize, ref uint returned, IntPtr overlapped )
		{
			// An input position with no storage sends a null input pointer, while inputSize is
			// still passed as given.
			byte[] inputBytes = input.Storage == null ? null : ToBytes( input, inputSize );
			byte[] outputBytes = new byte[ outputSize ];
			bool done = DeviceIoControl( handle, code, inputBytes, inputSize, outputBytes, outputSize, ref returned, overlapped );
			if( done )
			{
				FromBytes( outputBytes, returned, output );
			}
			return done;
		}
	}
}
