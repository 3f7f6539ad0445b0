using System.Text;

namespace Buffers
{
	public partial struct EncodedText
	{
		/// <summary>
		/// Encodes the text in the code page (a table index) followed by that page's terminator,
		/// which ByteLength does not count.
		/// </summary>
		public EncodedText( string text, uint codePage )
		{
			Encoding encoding = Native.FileNative.GetTextEncoding( codePage );
			byte[] bytes = encoding.GetBytes( text + "\0" );
			this.Data = new BufferPosition( new ByteArrayBuffer( bytes ), 0 );
			this.ByteLength = (uint) ( bytes.Length - encoding.GetByteCount( "\0" ) );
		}
	}
}
