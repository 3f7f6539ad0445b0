/*
 * Drives the device-opening dialog and the handle calls around it against the image files written
 * by Disks.Make. Modal flows are scripted through WhenShown, which is registered before the call
 * that shows the dialog, and Disks.Field and Disks.Click reach the dialog's private controls and
 * buttons. Outcomes are checked through the caller's DiskState: its geometry, a block read
 * compared with the image bytes, and its handle after closing. Private static helpers are invoked
 * by reflection to pin their edge cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Buffers;
using Xunit;

namespace Buffers.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from freshly written
        /// images.
        /// </summary>
        public DialogTests()
        {
            Disks.Make();
        }

        /// <summary>
        /// Runs steps on the dialog once CheckStatus has shown it.
        /// </summary>
        private static void WhenShown(Action<GeometryDialog> steps)
        {
            // The handler is declared first and assigned next so that the lambda can refer to
            // itself and unsubscribe.
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is GeometryDialog dialog && dialog.Visible)
                    {
                        // Unsubscribing before the steps run keeps the handler from firing again
                        // while Disks.Click pumps messages, so the steps run no more than once.
                        Application.Idle -= idle;
                        steps(dialog);
                        // A dialog the steps left open is closed here, so control goes back to the
                        // code that showed it.
                        if (dialog.Visible)
                        {
                            dialog.Close();
                        }
                        return;
                    }
                }
            };
            Application.Idle += idle;
        }

        /// <summary>
        /// Wraps the state in a one-element HandleSegment at index 0, which is how CheckStatus is
        /// handed the caller's DiskState to open the chosen device into.
        /// </summary>
        private static QueryState Query(DiskState state, string name)
        {
            QueryState query = new QueryState();
            query.Name = name;
            query.Value = new HandleSegment(new DiskState[] { state }, 0);
            return query;
        }

        [Fact]
        public void CheckStatusOpensTheChosenPartitionIntoTheCallersState()
        {
            DiskState state = (DiskState)SoltaLiaice2.CreateHandle();
            string page2 = null;
            WhenShown(dialog =>
            {
                Assert.Equal("Open a device", dialog.Text);
                Disks.Field<RadioButton>(dialog, "partitionRadioButton").Checked = true;
                Disks.Field<ComboBox>(dialog, "partitionComboBox").SelectedIndex = 1;
                Disks.Click(dialog, "Next");
                Disks.Click(dialog, "Back");
                Assert.True(Disks.Field<Panel>(dialog, "sourcePanel").Visible);
                Disks.Click(dialog, "Next");
                // Partition #1 starts at sector 4096, so the expected text is offset 4096 * 512 =
                // 2097152, a count of 4096 and the partition caption.
                page2 = Disks.Field<TextBox>(dialog, "offsetTextBox").Text + " " + Disks.Field<TextBox>(dialog, "sectorNumTextBox").Text + " "
                    + Disks.Field<Label>(dialog, "nameLabel").Text;
                // Overriding the count with 4000 shows that the entered value, not the partition
                // size, is what reaches the state's geometry.
                Disks.Field<TextBox>(dialog, "sectorNumTextBox").Text = "4000";
                Disks.Click(dialog, "Next");
            });
            Assert.Equal(0, SoltaLiaice2.CheckStatus(Query(state, null)));
            Assert.Equal("2097152 4096 Device: Disk #0, Partition #1", page2);
            uint[] geometry = new uint[4];
            SoltaLiaice2.ReadGeometry(state, geometry);
            Assert.Equal(new uint[] { 4000, 255, 63, 512 }, geometry);
            Assert.Equal(0, SoltaLiaice2.IsReadyState(geometry));
            byte[] data = new byte[600];
            // Block offsets are relative to the partition start: 600 bytes read at 10 must match
            // the image at 2097152 + 10.
            Assert.Equal(0, SoltaLiaice2.ReadBlocks(state, 10, 600, new object[] { data, 0 }));
            Assert.Equal(Disks.Slice(File.ReadAllBytes(Disks.Drive0), 4096 * 512 + 10, 600), data);
            SoltaLiaice2.CloseHandle(state);
            Assert.True(state.NativeHandle == IntPtr.Zero);
            SoltaLiaice2.ReleaseHandle(state);
        }

        [Fact]
        public void DialogStaysOpenOnBadNumbersAndOnAFailedOpen()
        {
            DiskState state = new DiskState();
            // Show is non-modal, so the test drives the dialog directly without WhenShown.
            using (GeometryDialog dialog = new GeometryDialog("missing.img", false, new HandleSegment(new DiskState[] { state }, 0)))
            {
                dialog.Show();
                Assert.False(Disks.Field<RadioButton>(dialog, "physicalDriveRadioButton").Enabled);
                TextBox name = Disks.Field<TextBox>(dialog, "nameTextBox");
                name.Text = "";
                Disks.Click(dialog, "Next");
                Assert.True(Disks.Field<Panel>(dialog, "sourcePanel").Visible);
                name.Text = Path.Combine(Disks.Folder, "missing.img");
                Disks.Click(dialog, "Next");
                TextBox heads = Disks.Field<TextBox>(dialog, "headNumTextBox");
                Assert.Equal("0 512", heads.Text + " " + Disks.Field<ComboBox>(dialog, "bytesPerSectorComboBox").Text);
                // The heads box drops non-digit characters, so 1x2 becomes 12.
                heads.Text = "1x2";
                Assert.Equal("12", heads.Text);
                heads.Text = "";
                // An empty heads value must block Next, leave DialogResult unset and move the
                // focus back to the box.
                Disks.Click(dialog, "Next");
                Assert.True(dialog.Visible);
                Assert.True(heads.Focused);
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                heads.Text = "2";
                // Valid numbers reach the open step, and the missing file makes it fail with a
                // message while the dialog stays open and the handle stays zero.
                Disks.Click(dialog, "Next");
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.Contains("No such file", Disks.Field<Label>(dialog, "messageLabel").Text);
                Assert.True(state.NativeHandle == IntPtr.Zero);
            }
        }

        [Fact]
        public void ScanListsDrivesAndPartitionsOfTheImages()
        {
            DiskEntry[] drives = new DiskEntry[8], partitions = new DiskEntry[16];
            uint driveCount = 0, partitionCount = 0;
            // Both counts go in by reference at 0 and must come back as 2, matching the two image
            // files and the two partition entries of PHYSICALDRIVE0.
            Assert.True(Native.FileNative.ScanDiskDrives(drives, ref driveCount, partitions, ref partitionCount));
            Assert.Equal(2u, driveCount);
            Assert.Equal(2u, partitionCount);
            Assert.Equal("4MB Stand-in disk PHYSICALDRIVE0", drives[0].Caption);
            Assert.Equal("\\\\.\\PHYSICALDRIVE0\n C: ", drives[0].Label);
            Assert.Equal(new uint[] { 8192, 255, 63, 512 }, new uint[] { drives[0].Geometry.SectorCount, drives[0].Geometry.TracksPerCylinder, drives[0].Geometry.SectorsPerTrack, drives[0].Geometry.BytesPerSector });
            Assert.Equal("\\\\.\\PHYSICALDRIVE1\n", drives[1].Label);
            Assert.Equal("Disk #0, Partition #0", partitions[0].Caption);
            Assert.Equal("1MB\nC:", partitions[0].Label);
            // A partition offset is its start sector times 512: 2048 * 512 = 1048576 here and 4096
            // * 512 = 2097152 for the next one.
            Assert.Equal(1048576L, partitions[0].Offset);
            Assert.Equal(2048u, partitions[0].Geometry.SectorCount);
            Assert.Equal("Disk #0, Partition #1", partitions[1].Caption);
            Assert.Equal("2MB\n", partitions[1].Label);
            Assert.Equal(2097152L, partitions[1].Offset);
            Assert.Equal(@"\\.\PHYSICALDRIVE0", partitions[1].DevicePath);
        }

        [Fact]
        public void SectorSizeIndexAndRangeChecks()
        {
            MethodInfo index = typeof(GeometryDialog).GetMethod("GetSectorSizeIndex", BindingFlags.NonPublic | BindingFlags.Static);
            // Pins the index table: 128 maps to 0, 512 to 2 and 32768 to 8, a size between steps
            // such as 600 maps to 3, and 0 or 32769 fall back to 0.
            Assert.Equal(new object[] { 0, 0, 2, 3, 8, 0 }, new[] { 0u, 128u, 512u, 600u, 32768u, 32769u }.Select(size => index.Invoke(null, new object[] { size })).ToArray());
            MethodInfo range = typeof(ValidatedForm).GetMethod("TryReadUIntInRange", BindingFlags.NonPublic | BindingFlags.Static);
            using (TextBox box = new TextBox())
            {
                foreach (var (text, expected, value) in new[] { ("5", true, 5u), ("10", true, 10u), ("11", false, 11u), ("x", false, 7u), ("-1", false, 7u) })
                {
                    box.Text = text;
                    object[] values = { box, 7u, 5u, 10u };
                    Assert.Equal(expected, range.Invoke(null, values));
                    // An out-of-range number such as 11 still lands in the slot while the call
                    // returns false, but text that does not parse, including -1, leaves the 7.
                    Assert.Equal(value, values[1]);
                }
            }
        }
    }
}
