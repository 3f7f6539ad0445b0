using System;
using System.Runtime.CompilerServices;

namespace Buffers
{
/// <summary>
/// Holds the native handle, start offset and layout of an open disk, plus two work buffers that are
/// created lazily.
/// </summary>
public class DiskState
{
  public nint NativeHandle;
  public long StartOffset;
  public Geometry CurrentLayout;
  public BufferSpan PrimaryCache;
  public BufferSpan SecondaryCache;
  /// <summary>
  /// On first access this allocates a 16 KiB zeroed buffer and keeps it, so later calls return the
  /// same storage.
  /// </summary>
  public BufferSpan PrimaryBuffer
  {
      get
      {
          if (BufferSpan.AreEqual(this.PrimaryCache, null))
          {
              this.PrimaryCache = new BufferSpan(16384U);
          }
          return this.PrimaryCache;
      }
  }
  /// <summary>
  /// On first access this allocates a 64 KiB buffer; later calls return the same instance.
  /// </summary>
  public BufferSpan SecondaryBuffer
  {
      get
      {
          if (BufferSpan.AreEqual(this.SecondaryCache, null))
          {
              this.SecondaryCache = new BufferSpan(65536U);
          }
          return this.SecondaryCache;
      }
  }
  public static DiskState Copy(DiskState source)
  {
      return source;
  }
  public DiskState LinkTo(DiskState source)
  {
    Native.FileNative.CopyFieldValues(Copy(source), this);
    return this;
  }
}
}
