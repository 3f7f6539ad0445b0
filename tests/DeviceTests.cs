/*
 * xUnit tests of the SoltaLiaice2 device methods against disk image files, run after Disks.Make
 * for each test, since xUnit builds a new instance per test. Each test opens a DiskState through
 * Disks.Open with a drive name, a base byte offset and a sector count. It keeps the state in state
 * so Dispose closes it, then checks status codes and the image bytes read back from the file. The
 * codes pinned here are -202 for reads, -203 for writes, -207 for empty checks and -209 for a
 * target that cannot be opened.
 */
using System;
using System.IO;
using Buffers;
using Xunit;

namespace Buffers.Tests
{
    public class DeviceTests : IDisposable
    {
        private DiskState state;

        public DeviceTests()
        {
            Disks.Make();
        }

        /// <summary>
        /// A test that fails before opening leaves state null, and then nothing is closed.
        /// </summary>
        public void Dispose()
        {
            if (state != null)
            {
                SoltaLiaice2.CloseHandle(state);
            }
        }

        [Fact]
        public void TypeIsFoundByTheProviderName()
        {
            Type type = typeof(DiskState).Assembly.GetType(DeviceTypeProvider.GetTypeName());
            Assert.Equal("Real device 2", type.GetMethod("GetDisplayName").Invoke(null, null));
            Assert.Equal(0u, type.GetMethod("GetBaseOffset").Invoke(null, null));
            Assert.Equal(1280u, type.GetMethod("GetMaxTransfer").Invoke(null, null));
            Assert.Equal((byte)0, type.GetMethod("GetFlag").Invoke(null, new object[] { null, null, 0u, null }));
            Assert.Equal((byte)0, type.GetMethod("GetStatusByte").Invoke(null, new object[] { null, 0u, null }));
        }

        [Theory]
        [InlineData(1300, 2000)]   // head, body and tail
        [InlineData(100, 50)]      // inside sector 0
        [InlineData(1024, 1024)]   // whole sectors only
        [InlineData(700, 300)]     // head and tail, no body
        [InlineData(8191 * 512 - 1048576, 512)] // ends on the last byte
        public void ReadBlocksReadsAnyRangeOfThePartition(long offset, int length)
        {
            // Base offset 1 MiB and 6144 sectors; offsets are relative to that base, so the last
            // case reads image bytes 8191*512 up to 8192*512-1.
            state = Disks.Open("PHYSICALDRIVE0", 1048576, 2048 * 3);
            // Data lands from index 2, and the two bytes after it must stay zero, so no byte is
            // written past length.
            byte[] data = new byte[length + 4];
            Assert.Equal(0, SoltaLiaice2.ReadBlocks(state, offset, (uint)length, new object[] { data, 2 }));
            byte[] image = File.ReadAllBytes(Disks.Drive0);
            Assert.Equal(Disks.Slice(image, 1048576 + offset, length), Disks.Slice(data, 2, length));
            Assert.Equal(new byte[2], Disks.Slice(data, length + 2, 2));
        }

        [Fact]
        public void ReadBlocksRefusesPastTheEndAndFailedReads()
        {
            state = Disks.Open("PHYSICALDRIVE0", 0, 100);
            byte[] data = new byte[16];
            // With 100 sectors the partition ends at byte 51,200: 9 bytes from 51,192 cross it by
            // one, 8 bytes fit exactly.
            Assert.Equal(-202, SoltaLiaice2.ReadBlocks(state, 100 * 512 - 8, 9, new object[] { data, 0 }));
            Assert.Equal(0, SoltaLiaice2.ReadBlocks(state, 100 * 512 - 8, 8, new object[] { data, 0 }));
            // Raising the sector count lets the range check pass, so this -202 comes from the read
            // itself failing past the image's 8192 sectors.
            state.CurrentLayout.SectorCount = 9000;
            Assert.Equal(-202, SoltaLiaice2.ReadBlocks(state, 8192 * 512 - 4, 8, new object[] { data, 0 }));
        }

        [Theory]
        [InlineData(1300, 2000)]
        [InlineData(100, 50)]
        [InlineData(512, 1024)]
        [InlineData(700, 300)]
        public void WriteBlocksChangesExactlyTheGivenBytes(long offset, int length)
        {
            byte[] before = File.ReadAllBytes(Disks.Drive0);
            state = Disks.Open("PHYSICALDRIVE0", 1048576, 2048);
            byte[] data = new byte[length + 1];
            for (int index = 0; index < data.Length; index++)
            {
                // A pattern tied to the index, so a shifted or misplaced write shows up as a
                // mismatch.
                data[index] = (byte)(0xA0 ^ index);
            }
            Assert.Equal(0, SoltaLiaice2.WriteBlocks(state, offset, (uint)length, new object[] { data, 1 }));
            SoltaLiaice2.CloseHandle(state);
            byte[] after = File.ReadAllBytes(Disks.Drive0);
            // The expected image is the old one with exactly those bytes replaced; any other
            // change fails the whole-file comparison.
            Array.Copy(data, 1, before, 1048576 + offset, length);
            Assert.Equal(before, after);
        }

        [Fact]
        public void WriteBlocksRefusesPastTheEnd()
        {
            byte[] before = File.ReadAllBytes(Disks.Drive0);
            state = Disks.Open("PHYSICALDRIVE0", 1048576, 2048);
            // The 3 bytes from 2048*512-2 pass the end by one byte, and the image must stay
            // unchanged.
            Assert.Equal(-203, SoltaLiaice2.WriteBlocks(state, 2048 * 512 - 2, 3, new object[] { new byte[3], 0 }));
            Assert.Equal(before, File.ReadAllBytes(Disks.Drive0));
        }

        [Fact]
        public void ProcessRequestTellsWhetherSectorsAreEmpty()
        {
            state = Disks.Open("PHYSICALDRIVE1", 0, 2048);
            byte[] flags = { 7 };
            // Sectors 10 to 309 hold no data, so flags[0] changes from 7 to 1.
            Assert.Equal(0, SoltaLiaice2.ProcessRequest(state, null, 10, 300, flags, null, null));
            Assert.Equal(1, flags[0]);
            // One non-zero byte in sector 250 makes the same range non-empty.
            Assert.Equal(0, SoltaLiaice2.WriteBlocks(state, 250 * 512 + 3, 1, new object[] { new byte[] { 1 }, 0 }));
            Assert.Equal(0, SoltaLiaice2.ProcessRequest(state, null, 10, 300, flags, null, null));
            Assert.Equal(0, flags[0]);
            // Sectors 251 to 2047 end exactly at the 2048-sector limit.
            Assert.Equal(0, SoltaLiaice2.ProcessRequest(state, null, 251, 1797, flags, null, null));
            Assert.Equal(1, flags[0]);
            flags[0] = 7;
            // 1798 sectors from 251 end one past the limit, and the flag keeps its 7.
            Assert.Equal(-207, SoltaLiaice2.ProcessRequest(state, null, 251, 1798, flags, null, null));
            Assert.Equal(7, flags[0]);
        }

        [Fact]
        public void ProcessRequestSkipsSectorsUnsetInTheUsageBitmap()
        {
            state = Disks.Open("PHYSICALDRIVE1", 0, 2048);
            Assert.Equal(0, SoltaLiaice2.WriteBlocks(state, 250 * 512, 1, new object[] { new byte[] { 1 }, 0 }));
            uint askedFirst = 0, askedCount = 0;
            bool markUsed = false;
            Func<object, uint, uint, object[], int> readBitmap = (target, first, count, buffer) =>
            {
                askedFirst = first;
                askedCount = count;
                byte[] bits = (byte[])buffer[0];
                int at = (int)buffer[1];
                // Bits count from the low bit: sector 250 is bit 0 of byte 30 of a bitmap from 10.
                bits[at + 30] = (byte)(markUsed ? 0x01 : 0xFE);
                return 0;
            };
            // A delegate table with the bitmap reader in the second slot, where ProcessRequest
            // takes it from.
            object[] delegates = { "usage", readBitmap, null };
            byte[] flags = new byte[1];
            Assert.Equal(0, SoltaLiaice2.ProcessRequest(state, delegates, 10, 300, flags, null, null));
            // Byte 0xFE clears the bit for sector 250, so its written byte is skipped and the
            // range counts as empty.
            Assert.Equal(1, flags[0]);
            Assert.Equal(10u, askedFirst);
            Assert.Equal(300u, askedCount);
            markUsed = true;
            Assert.Equal(0, SoltaLiaice2.ProcessRequest(state, delegates, 10, 300, flags, null, null));
            // With the bit set the sector is checked and its byte makes the range non-empty.
            Assert.Equal(0, flags[0]);
            Func<object, uint, uint, object[], int> failing = (target, first, count, buffer) => -99;
            // A failing bitmap read's status is returned unchanged.
            Assert.Equal(-99, SoltaLiaice2.ProcessRequest(state, new object[] { "usage", failing, null }, 10, 300, flags, null, null));
        }

        private object[] SourceTable()
        {
            Action<object, uint[]> geometry = SoltaLiaice2.ReadGeometry;
            Func<object, long, uint, object[], int> read = SoltaLiaice2.ReadBlocks;
            // Same layout as Program's copy source: the state, a geometry reader, a block reader
            // and a null slot.
            return new object[] { state, geometry, read, null };
        }

        private static OpenRequest Request(string path, uint sectors)
        {
            OpenRequest request = (OpenRequest)SoltaLiaice2.CreateRequest();
            request.Path = path;
            request.Layout.SectorCount = sectors;
            request.Layout.BytesPerSector = 512;
            return request;
        }

        [Fact]
        public void PrepareTransferCopiesTheWholeSourceWithProgress()
        {
            state = Disks.Open("PHYSICALDRIVE0", 2048 * 512, 4096 + 2048);
            string target = Path.Combine(Disks.Folder, "copy.img");
            File.WriteAllBytes(target, new byte[16]);
            string steps = "";
            Func<uint, uint, object, byte> progress = (done, total, token) => { steps += done + "/" + total + token + " "; return 1; };
            Assert.Equal(0, SoltaLiaice2.PrepareTransfer("copy", SourceTable(), null, progress, ";", Request(target, 6144)));
            // 6144 sectors move in steps of 4096 sectors (2 MiB), with a report before the first
            // step and after each one; the token is passed to every report.
            Assert.Equal("0/6144; 4096/6144; 6144/6144; ", steps);
            byte[] image = File.ReadAllBytes(Disks.Drive0);
            // The target ends as exactly the source bytes, none of its earlier 16 bytes left over.
            Assert.Equal(Disks.Slice(image, 2048 * 512, 6144 * 512), File.ReadAllBytes(target));
            // Source sectors of 4096 bytes onto a 512-byte target still move in 2 MiB steps.
            File.WriteAllBytes(target, new byte[16]);
            steps = "";
            state.CurrentLayout.BytesPerSector = 4096;
            state.CurrentLayout.SectorCount = 768;
            Assert.Equal(0, SoltaLiaice2.PrepareTransfer("copy", SourceTable(), null, progress, ";", Request(target, 6144)));
            // 768 sectors of 4096 bytes is 3 MiB, so the counts are in source sectors: 512 per
            // step.
            Assert.Equal("0/768; 512/768; 768/768; ", steps);
            Assert.Equal(Disks.Slice(image, 2048 * 512, 768 * 4096), File.ReadAllBytes(target));
        }

        [Fact]
        public void TransferFileStopsOnCancelAndOnATargetThatCannotBeOpened()
        {
            state = Disks.Open("PHYSICALDRIVE0", 0, 8192);
            string target = Path.Combine(Disks.Folder, "copy.img");
            File.WriteAllBytes(target, new byte[0]);
            int calls = 0;
            // The first report lets the copy go on; the second returns 0 and cancels it.
            Func<uint, uint, object, byte> progress = (done, total, token) => (byte)(++calls < 2 ? 1 : 0);
            // A cancelled copy returns 1 and leaves the one finished 4096-sector step in the
            // target.
            Assert.Equal(1, SoltaLiaice2.PrepareTransfer("copy", SourceTable(), null, progress, null, Request(target, 8192)));
            Assert.Equal(4096 * 512, new FileInfo(target).Length);
            // A path under a folder named none that the test never creates, so the target cannot
            // be opened.
            Assert.Equal(-209, SoltaLiaice2.PrepareTransfer("copy", SourceTable(), null, progress, null, Request(Path.Combine(Disks.Folder, "none", "x.img"), 8192)));
        }

        [Fact]
        public void ToCallbackSetCallsTheHostDelegates()
        {
            string seen = "";
            Func<ulong, ulong, object, byte> handler = (first, second, target) => { seen += first + "," + second + "," + target + ";"; return 5; };
            Func<CompareArgument, object, object, int> method = (argument, value, stateObject) => { seen += value + "," + stateObject + ";"; return 6; };
            // The array is read as handler, payload, method, meta and extra, in that order.
            Link link = SoltaLiaice2.ToCallbackSet(new object[] { handler, "target", method, "state", "extra" });
            // Both wrappers pass their arguments through and return the host delegate's result, 5
            // and 6.
            Assert.Equal(5, link.Source(1, 2, link.Payload));
            Assert.Equal(6, link.Target(new CompareArgument(), "value", link.Meta));
            Assert.Equal("1,2,target;value,state;", seen);
            Assert.Equal("extra", link.Extra);
        }
    }
}
