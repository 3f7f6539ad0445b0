namespace Buffers {
		using Microsoft.VisualC;
		using System;
		using System.Runtime.CompilerServices;
		using System.Windows.Forms;

		/// <summary>
		/// Holds a target object and its add and remove delegates.
		/// </summary>
		public class EventBinding
		{
				public object Target;
				public Delegate AddHandler;
				public Delegate RemoveHandler;

				[SpecialName()]
				public static EventBinding Identity(EventBinding binding)
				{
						EventBinding result = binding;
						return result;
				}

				[SpecialName()]
				public EventBinding Combine(EventBinding other)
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
