namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Windows.Forms;

		/// <summary>
		/// Like EventBinding, with an extra delegate for raising the event.
		/// </summary>
		public class ExtendedEventBinding
		{
				public object Target;
				public Delegate AddHandler;
				public Delegate RemoveHandler;
				public Delegate FireHandler;

				[SpecialName()]
				public static ExtendedEventBinding Identity(ExtendedEventBinding binding)
				{
						ExtendedEventBinding result = binding;
						return result;
				}

				[SpecialName()]
				public ExtendedEventBinding Combine(ExtendedEventBinding other)
				{
						// Field values of other replace this instance's fields; the returned
						// object is this, not a new copy.
						Native.FileNative.CopyFieldValues(Identity(other), this);
						ExtendedEventBinding result = this;
						return result;
				}

				public ExtendedEventBinding()
				{
				}
		}
}
