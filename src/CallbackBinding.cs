/*
 * Pairs a delegate with an object as plain public fields.
 */
using System;
using System.Runtime.CompilerServices;
namespace Buffers
{
internal class CallbackBinding
{
  public Delegate Handler;
  public object Target;
}
}
