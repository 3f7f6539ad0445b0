namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Windows.Forms;

		/// <summary>
		/// Holds a target object, its read delegate and the delegate handed in after it.
		/// </summary>
		public class EventBinding
		{
				public object Target;
				public Delegate Read;
				public Delegate RemoveHandler;

				[SpecialName()]
				public static EventBinding Identity(EventBinding binding)
				{
						EventBinding result = binding;
						return result;
				}

				[SpecialName()]
				public EventBinding CopyFrom(EventBinding other)
				{
						// Overwrites this instance's fields with those of other and returns this,
						// so the call mutates the left operand.
						Native.FileNative.CopyFieldValues(Identity(other), this);
						EventBinding result = this;
						return result;
				}

				public EventBinding()
				{
				}
		}
}
