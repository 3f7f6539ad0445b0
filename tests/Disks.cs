/*
 * Builds the disk image files the tests run against and gives the tests reflection helpers to
 * reach a form's private fields and press its buttons. Make must run before the images are used,
 * because it deletes and rewrites one fixed folder and points STUB_DISKS at it. Since every test
 * shares that folder and variable, test parallelization is turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Buffers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Buffers.Tests
{
    /// <summary>
    /// Makes a fresh STUB_DISKS folder: PHYSICALDRIVE0 (4 MiB, an NTFS partition at sector 2048 of
    /// 2048 sectors and a Linux one at 4096 of 4096, filled with a pattern) and a blank
    /// PHYSICALDRIVE1 (1 MiB).
    /// </summary>
    internal static class Disks
    {
        public static string Folder;
        public static string Drive0 => Path.Combine(Folder, "PHYSICALDRIVE0");

        public static void Make()
        {
            Folder = Path.Combine(Path.GetTempPath(), "stub-disks");
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
            // 4 << 20 bytes is 8192 sectors of 512; the first 1 MiB stays zero apart from the
            // partition table and signature, and each byte from sector 2048 on gets a
            // position-dependent pattern so misplaced reads show up.
            byte[] image = new byte[4 << 20];
            for (int index = 2048 * 512; index < image.Length; index++)
            {
                image[index] = (byte)(index * 7 + index / 512);
            }
            Entry(image, 0, 0x07, 2048, 2048);
            Entry(image, 1, 0x83, 4096, 4096);
            // The MBR boot signature in the last two bytes of sector 0.
            image[510] = 0x55;
            image[511] = 0xAA;
            File.WriteAllBytes(Drive0, image);
            File.WriteAllBytes(Path.Combine(Folder, "PHYSICALDRIVE1"), new byte[1 << 20]);
            Environment.SetEnvironmentVariable("STUB_DISKS", Folder);
        }

        private static void Entry(byte[] image, int slot, byte type, uint start, uint count)
        {
            // Entries are 16 bytes each from byte 446, with the type at +4, the start sector at +8
            // and the sector count at +12, written in BitConverter's machine byte order.
            int at = 446 + slot * 16;
            image[at + 4] = type;
            BitConverter.GetBytes(start).CopyTo(image, at + 8);
            BitConverter.GetBytes(count).CopyTo(image, at + 12);
        }

        /// <summary>
        /// A DiskState opened on a device of the folder, as the dialog leaves it.
        /// </summary>
        public static DiskState Open(string device, long offset, uint sectors)
        {
            DiskState state = (DiskState)SoltaLiaice2.CreateHandle();
            // The path is the \\.\ prefix plus the device name, the same form ScanDiskDrives
            // reports as DevicePath.
            state.NativeHandle = Native.FileNative.OpenFile(@"\\.\" + device, 0xC0000000u, 0u, 0u, 3u, 0u, 0u);
            Assert.False(Native.FileNative.IsInvalidHandle(state.NativeHandle));
            state.StartOffset = offset;
            state.CurrentLayout.SectorCount = sectors;
            state.CurrentLayout.TracksPerCylinder = 255;
            state.CurrentLayout.SectorsPerTrack = 63;
            state.CurrentLayout.BytesPerSector = 512;
            return state;
        }

        public static byte[] Slice(byte[] bytes, long start, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(bytes, start, part, 0, count);
            return part;
        }

        public static T Field<T>(object owner, string name)
        {
            // GetField finds only fields declared on the runtime type; a wrong name gives a null
            // FieldInfo and a NullReferenceException here.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Click(Form form, string text)
        {
            // Only top-level controls are searched and every button with matching text is clicked;
            // DoEvents then processes the messages the click queued.
            foreach (Control control in form.Controls)
            {
                if (control is Button button && button.Text == text)
                {
                    button.PerformClick();
                }
            }
            Application.DoEvents();
        }
    }
}
