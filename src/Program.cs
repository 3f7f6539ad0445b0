/*
 * Command-line host that runs one verb against the device type named by DeviceTypeProvider,
 * calling its static methods by name through reflection. Main checks the verb and argument count
 * and creates a handle. It then asks CheckStatus whether the optional NAME opened, reads the four
 * geometry values and dispatches to the verb. Both exits after creation release the handle; the
 * opened path closes it first.
 */
using System;
using System.Reflection;

namespace Buffers
{
    /// <summary>
    /// A short example host: finds the device type by the name DeviceTypeProvider gives, opens a
    /// device through its dialog and runs one verb on it.
    /// </summary>
    internal class Program
    {
        private static Type deviceType;

        /// <summary>
        /// Invokes with a null target, so name must be a public static method of deviceType; values
        /// are passed by position.
        /// </summary>
        private static object Call(string name, params object[] values)
        {
            return deviceType.GetMethod(name).Invoke(null, values);
        }

        private static Delegate Bind(Type delegateType, string name)
        {
            return Delegate.CreateDelegate(delegateType, deviceType.GetMethod(name));
        }

        private static string ArgumentOrNull(string[] args, int index)
        {
            return args.Length > index ? args[index] : null;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // counts[verb] is the argument count including the verb, and one more is allowed for
            // the trailing NAME: read takes 3 or 4 arguments, open 1 or 2.
            string[] usage = { "open", "read", "write", "empty", "copy" };
            int[] counts = { 1, 3, 3, 3, 2 };
            int verb = args.Length == 0 ? -1 : Array.IndexOf(usage, args[0]);
            if (verb < 0 || args.Length < counts[verb] || args.Length > counts[verb] + 1)
            {
                Console.WriteLine("usage: Program.exe open [NAME] | read OFFSET LENGTH [NAME] | write OFFSET HEX [NAME] | empty FIRST COUNT [NAME] | copy TARGET [NAME]");
                return 2;
            }
            deviceType = typeof(Program).Assembly.GetType(DeviceTypeProvider.GetTypeName());
            object handle = Call("CreateHandle");
            QueryState query = new QueryState();
            // The optional NAME sits right after the fixed arguments, or is null when absent.
            query.Name = ArgumentOrNull(args, counts[verb]);
            query.Value = new HandleSegment(new DiskState[] { (DiskState)handle }, 0);
            if ((int)Call("CheckStatus", query) != 0)
            {
                Console.WriteLine("not opened");
                Call("ReleaseHandle", handle);
                return 1;
            }
            // ReadGeometry fills sector count, heads, sectors per track and bytes per sector, in
            // that order, as the open and copy verbs use them.
            uint[] geometry = new uint[4];
            Call("ReadGeometry", handle, geometry);
            int status = 0;
            if (verb == 0)
            {
                Console.WriteLine("{0}: {1} sectors, {2} heads, {3} sectors per track, {4} bytes per sector", Call("GetDisplayName"), geometry[0], geometry[1], geometry[2], geometry[3]);
                Console.WriteLine("ready {0}, base offset {1}", Call("IsReadyState", geometry), Call("GetBaseOffset"));
            }
            else if (verb == 1)
            {
                byte[] data = new byte[uint.Parse(args[2])];
                // The buffer goes as an array and start index pair; it is printed even when the
                // status is not zero.
                status = (int)Call("ReadBlocks", handle, long.Parse(args[1]), (uint)data.Length, new object[] { data, 0 });
                Console.WriteLine("status {0}", status);
                Console.WriteLine(BitConverter.ToString(data).Replace("-", " "));
            }
            else if (verb == 2)
            {
                // Two hex digits per byte: A0FF gives 0xA0, 0xFF, and an odd trailing digit is
                // dropped by the integer division.
                byte[] data = new byte[args[2].Length / 2];
                for (int index = 0; index < data.Length; index++)
                {
                    data[index] = Convert.ToByte(args[2].Substring(index * 2, 2), 16);
                }
                status = (int)Call("WriteBlocks", handle, long.Parse(args[1]), (uint)data.Length, new object[] { data, 0 });
                Console.WriteLine("status {0}", status);
            }
            else if (verb == 3)
            {
                byte[] flags = new byte[1];
                status = (int)Call("ProcessRequest", handle, null, uint.Parse(args[1]), uint.Parse(args[2]), flags, null, null);
                Console.WriteLine("status {0}", status);
                Console.WriteLine(flags[0]);
            }
            else
            {
                OpenRequest request = (OpenRequest)Call("CreateRequest");
                request.Path = args[1];
                request.Offset = 0;
                request.Layout.SectorCount = geometry[0];
                request.Layout.TracksPerCylinder = geometry[1];
                request.Layout.SectorsPerTrack = geometry[2];
                request.Layout.BytesPerSector = geometry[3];
                // The source table holds the handle, a geometry reader and a block reader bound to
                // the device type's own methods, with a null last slot.
                object[] source = { handle, Bind(typeof(Action<object, uint[]>), "ReadGeometry"), Bind(typeof(Func<object, long, uint, object[], int>), "ReadBlocks"), null };
                // Returning 1 lets the copy go on after each progress report.
                Func<uint, uint, object, byte> progress = (done, total, state) => { Console.WriteLine("{0} / {1}", done, total); return 1; };
                status = (int)Call("PrepareTransfer", args[1], source, null, progress, null, request);
                Call("ReleaseRequest", request);
                Console.WriteLine("status {0}", status);
            }
            Call("CloseHandle", handle);
            Call("ReleaseHandle", handle);
            // Exit code 2 means a usage error, 1 a failed open or a non-zero status.
            return status == 0 ? 0 : 1;
        }
    }
}
