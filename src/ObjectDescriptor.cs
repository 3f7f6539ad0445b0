/*
 * Carries a ProgressCallback, a target object and three unsigned counters as public fields.
 * CopyFrom passes the other instance and this one to Native.FileNative.CopyFieldValues, then
 * returns this for chaining.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Windows.Forms;

		public class ObjectDescriptor
		{
				public ProgressCallback Header;
				public object Target;
				public uint Flags;
				public uint Length;
				public uint Capacity;

				[SpecialName()]
				public static ObjectDescriptor Identity(ObjectDescriptor descriptor)
				{
						ObjectDescriptor result = descriptor;
						return result;
				}

				[SpecialName()]
				public ObjectDescriptor CopyFrom(ObjectDescriptor other)
				{
						Native.FileNative.CopyFieldValues(Identity(other), this);
						ObjectDescriptor result = this;
						return result;
				}

				public ObjectDescriptor()
				{
				}
		}
}
