/*
 * Holds a delegate and an object in two public fields.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
namespace Buffers
{
  internal class CallbackSlot
  {
    public Delegate Handler;
    public object Target;
  }
}
