// Stand-in for System.Management (WMI) on Linux/Mono: Mono's own version throws
// NotImplementedException. This one answers only the three disk queries the program sends,
// from the raw disk images in the folder $STUB_DISKS (one file per drive, e.g. PHYSICALDRIVE0).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObject
	{
		readonly Dictionary<string, object> properties;

		internal ManagementObject( Dictionary<string, object> properties ) { this.properties = properties; }

		/// <summary>
		/// A property that is not set gives null in this stub, unlike System.Management, whose
		/// indexer throws a ManagementException for an unknown property.
		/// </summary>
		public object this[ string name ] => properties.TryGetValue( name, out object value ) ? value : null;
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> items;

		internal ManagementObjectCollection( List<ManagementObject> items ) { this.items = items; }

		/// <summary>
		/// Only enumeration is offered; the library's collection also has Count, CopyTo and
		/// Dispose.
		/// </summary>
		public IEnumerator GetEnumerator() => items.GetEnumerator();
	}

	public class ManagementObjectSearcher
	{
		readonly string query;

		public ManagementObjectSearcher( string query ) { this.query = query ?? ""; }

		public ManagementObjectCollection Get() => new ManagementObjectCollection( Answer( query ) );

		class Partition
		{
			public string DeviceID, Letter;
			public ulong StartLba, Sectors;
		}

		class Drive
		{
			public string Name;
			public List<Partition> Partitions = new List<Partition>();
		}

		static List<Drive> ReadDrives()
		{
			List<Drive> drives = new List<Drive>();
			string folder = Environment.GetEnvironmentVariable( "STUB_DISKS" );
			if( string.IsNullOrEmpty( folder ) || !Directory.Exists( folder ) )
				return drives;
			char letter = 'C';
			foreach( string path in Directory.GetFiles( folder ).OrderBy( p => Path.GetFileName( p ), StringComparer.Ordinal ) )
			{
				Drive drive = new Drive { Name = Path.GetFileName( path ) };
				drives.Add( drive );
				string number = Regex.Match( drive.Name, "[0-9]+$" ).Value;
				byte[] mbr = new byte[ 512 ];
				int length = 0;
				using( FileStream stream = File.OpenRead( path ) )
				{
					int n;
					while( length < 512 && ( n = stream.Read( mbr, length, 512 - length ) ) > 0 )
						length += n;
				}
				if( length < 512 || mbr[ 510 ] != 0x55 || mbr[ 511 ] != 0xAA )
					continue;
				for( int i = 0; i < 4; i++ )
				{
					int entry = 446 + 16 * i;
					byte type = mbr[ entry + 4 ];
					if( type == 0 )
						continue;
					Partition partition = new Partition
					{
						DeviceID = string.Format( "Disk #{0}, Partition #{1}", number, drive.Partitions.Count ),
						StartLba = BitConverter.ToUInt32( mbr, entry + 8 ),
						Sectors = BitConverter.ToUInt32( mbr, entry + 12 ),
					};
					// FAT and NTFS partitions get drive letters, from C: onwards.
					if( type == 0x01 || type == 0x04 || type == 0x06 || type == 0x07 || type == 0x0B || type == 0x0C || type == 0x0E )
						partition.Letter = ( letter++ ) + ":";
					drive.Partitions.Add( partition );
				}
			}
			return drives;
		}

		static ManagementObject Make( params object[] pairs )
		{
			Dictionary<string, object> properties = new Dictionary<string, object>();
			for( int i = 0; i < pairs.Length; i += 2 )
				properties[ (string) pairs[ i ] ] = pairs[ i + 1 ];
			return new ManagementObject( properties );
		}

		/// <summary>
		/// Only the three query shapes below are answered and any other query gives an empty
		/// collection, whereas WMI evaluates any valid WQL query and rejects an invalid one.
		/// </summary>
		static List<ManagementObject> Answer( string query )
		{
			List<ManagementObject> result = new List<ManagementObject>();
			string q = query.Trim();
			Match match;
			if( Regex.IsMatch( q, @"^SELECT\s+\*\s+FROM\s+Win32_DiskDrive$", RegexOptions.IgnoreCase ) )
			{
				foreach( Drive drive in ReadDrives() )
					result.Add( Make( "DeviceID", @"\\.\" + drive.Name, "Caption", "Stand-in disk " + drive.Name ) );
			}
			else if( ( match = Regex.Match( q, @"^ASSOCIATORS\s+OF\s+\{Win32_DiskDrive\.DeviceID=""(.*)""\}\s+WHERE\s+AssocClass\s*=\s*Win32_DiskDriveToDiskPartition$", RegexOptions.IgnoreCase ) ).Success )
			{
				string id = match.Groups[ 1 ].Value.Replace( @"\\", @"\" );
				foreach( Drive drive in ReadDrives().Where( d => @"\\.\" + d.Name == id ) )
					foreach( Partition p in drive.Partitions )
						result.Add( Make( "DeviceID", p.DeviceID, "Caption", p.DeviceID, "StartingOffset", p.StartLba * 512, "NumberOfBlocks", p.Sectors ) );
			}
			else if( ( match = Regex.Match( q, @"^ASSOCIATORS\s+OF\s+\{Win32_DiskPartition\.DeviceID=""(.*)""\}\s+WHERE\s+AssocClass\s*=\s*Win32_LogicalDiskToPartition$", RegexOptions.IgnoreCase ) ).Success )
			{
				string id = match.Groups[ 1 ].Value.Replace( @"\\", @"\" );
				foreach( Partition p in ReadDrives().SelectMany( d => d.Partitions ).Where( p => p.DeviceID == id && p.Letter != null ) )
					result.Add( Make( "DeviceID", p.Letter, "Caption", p.Letter ) );
			}
			return result;
		}
	}
}
