/*
 * Bundles a target object with three delegates as public fields. CopyFrom passes the other
 * instance, through the pass-through Identity, together with this instance to
 * Native.FileNative.CopyFieldValues, then returns this so calls can be chained.
 */
namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Windows.Forms;

		/// <summary>
		/// The source's target with its geometry, sector-read and copy delegates.
		/// </summary>
		public class ExtendedEventBinding
		{
				public object Target;
				public Delegate GetGeometry;
				public Delegate ReadSectors;
				public Delegate Copy;

				[SpecialName()]
				public static ExtendedEventBinding Identity(ExtendedEventBinding binding)
				{
						ExtendedEventBinding result = binding;
						return result;
				}

				[SpecialName()]
				public ExtendedEventBinding CopyFrom(ExtendedEventBinding other)
				{
						Native.FileNative.CopyFieldValues(Identity(other), this);
						ExtendedEventBinding result = this;
						return result;
				}

				public ExtendedEventBinding()
				{
				}
		}
}
