/*
 * Checks conversion between strings and code-page bytes, and the byte order of integer reads from
 * a buffer. Each code page in the theory is checked three ways: the leading bytes of the encoding,
 * decoding back to the same string, and reading the same bytes through a TextBuffer set up by
 * InitWriter.
 */
using System;
using Buffers;
using Xunit;

namespace Buffers.Tests
{
    public class TextTests
    {
        [Theory]
        [InlineData(0u, "93-FA-20-61")]
        [InlineData(1u, "C6-FC-20-61")]
        [InlineData(2u, "E6-97-A5-20-61")]
        [InlineData(3u, "E5-65-20-00-61-00")]
        [InlineData(4u, "65-E5-00-20-00-61")]
        [InlineData(5u, "E5-65-00-00-20-00-00-00-61-00-00-00")]
        [InlineData(6u, "00-00-65-E5-00-00-00-20-00-00-00-61")]
        public void TextGoesToCodePageBytesAndBack(uint codePage, string start)
        {
            // Mixes wide and narrow characters with ASCII so the round trip covers each kind.
            string text = "日 abc 本語ｶﾅ";
            EncodedText encoded = new EncodedText(text, codePage);
            Assert.StartsWith(start, BitConverter.ToString(encoded.ToByteArray()));
            Assert.Equal(text, encoded.ReadText(codePage));
            TextBuffer buffer = default(TextBuffer);
            // Length and capacity are both ByteLength, so the reader sees exactly the encoded
            // bytes.
            Native.FileNative.InitWriter(ref buffer, BufferSpan.FromPosition(ref encoded.Data), encoded.ByteLength, encoded.ByteLength);
            Assert.Equal(text, buffer.ReadString(codePage));
        }

        [Fact]
        public void BufferPositionOfAStringUsesTheDefaultCodePage()
        {
            BufferPosition position = new BufferPosition("A日");
            EncodedText expected = new EncodedText("A日", EncodedText.DefaultCodePage);
            Assert.Equal(0, BufferPosition.Compare(ref position, ref expected.Data, (int)expected.ByteLength));
            Assert.Equal("A日", new EncodedText("A日", EncodedText.DefaultCodePage).ReadText());
        }

        [Fact]
        public void IntegersAreReadInTheByteOrderTheirNamesGive()
        {
            BufferPosition data = new BufferPosition(new ByteArrayBuffer(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }), 0);
            // Each call reads from byte 0, as the expected values show: 01 02 03 04 read low byte
            // first gives 0x04030201.
            Assert.Equal(0x04030201u, Native.FileNative.ReadUInt32LittleEndian(data));
            Assert.Equal(0x01020304u, Native.FileNative.ReadUInt32BigEndian(data));
            Assert.Equal(0x0807060504030201ul, Native.FileNative.ReadUInt64LittleEndian(data));
            Assert.Equal(0x0102030405060708ul, Native.FileNative.ReadUInt64BigEndian(data));
        }
    }
}
