/*
 * Provides static entry points over a sector-addressed device state (DiskState), along with small
 * value-type wrappers that pair arrays or buffers with offsets. ReadBlocks and WriteBlocks turn
 * object-typed arguments into buffers and then handle any byte range in three phases: an unaligned
 * head sector staged in PrimaryBuffer, a sector-aligned body moved directly, and a partial tail
 * sector staged in PrimaryBuffer again. ProcessRange checks sectors for all-zero content, reading
 * them in chunks into SecondaryBuffer through ReadAligned, so every one of these paths needs
 * CurrentLayout to be filled in first. TransferFile copies a callback-backed source into a file in
 * 2 MiB steps and reports progress to a callback that can stop the copy.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Management;

namespace Buffers {
/// <summary>
/// Pairs an EventBinding array with a start offset, so indexing is relative to that offset and
/// several segments can share one array.
/// </summary>
public struct ItemSegment {

  /// <summary>
  /// Items is null when the count constructor failed to allocate.
  /// </summary>
  public EventBinding[] Items; public int Offset;

  public ItemSegment(EventBinding[] items, int offset)
  {
    Items = items; Offset = offset;
  }

  /// <summary>
  /// Allocates the array and fills each slot with its own new EventBinding. In an unchecked
  /// context, a count above int.MaxValue casts to a negative size, and the array creation throws;
  /// that exception, like any other here, is caught and leaves Items null instead of propagating.
  /// </summary>
  public ItemSegment(uint count)
  {
    try { Items = new EventBinding[(int)count]; for(uint index=0; index<count; index++) Items[(int)index] = new EventBinding(); } 
    catch(Exception) { Items=null; }
    Offset=0;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ItemSegment FromObject(System.ValueType value)
  {
    ItemSegment segment;
    if(value == null) segment = new ItemSegment(); else segment = new ItemSegment(((ItemSegment)value).Items, ((ItemSegment)value).Offset);
    return segment;
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(System.ValueType left, System.ValueType right)
  {
    bool result;
    { if(left==null && right==null) result = true; else if(left==null) result = (((ItemSegment)right).Items == null); 
      else if(right==null) result = (((ItemSegment)left).Items == null); else result = ((((ItemSegment)left).Items==((ItemSegment)right).Items) && (((ItemSegment)left).Offset==((ItemSegment)right).Offset)); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(ref ItemSegment left, ref ItemSegment right)
  {
    return (left.Items==right.Items) && (left.Offset==right.Offset);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(System.ValueType left, System.ValueType right)
  {
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(ref ItemSegment left, ref ItemSegment right)
  {
    return !IsEqual(ref left, ref right);
  }

  /// <summary>
  /// The index is relative to Offset: with Offset 2, this[1] reaches Items[3]. There is no check
  /// against Offset, so a bad index surfaces as the array's IndexOutOfRangeException.
  /// </summary>
  public EventBinding this[int index]
  {
    get
    {
      return this.Items[this.Offset+index];
    }
    set
    {
      // The setter keeps the existing element and copies into it with CopyFrom, so that slot must
      // already hold a non-null EventBinding.
      this.Items[this.Offset+index].CopyFrom(value);
    }
  }

}

public class DeviceTypeProvider {

  /// <summary>
  /// Returns a fixed type name string.
  /// </summary>
  public static string GetTypeName() { return "Buffers.SoltaLiaice2"; }

}

/// <summary>
/// Mirrors ItemSegment for DiskState arrays, with the same constructor, equality and
/// offset-relative indexing rules.
/// </summary>
public struct HandleSegment {

  public DiskState[] Items; public int Offset;

  public HandleSegment(DiskState[] items, int offset)
  {
    Items = items; Offset = offset;
  }

  public HandleSegment(uint count)
  {
    // As in ItemSegment, a failed allocation is swallowed and leaves Items null with Offset 0.
    try { Items = new DiskState[(int)count]; for(uint index=0; index<count; index++) Items[(int)index] = new DiskState(); } 
    catch(Exception) { Items=null; }
    Offset=0;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static HandleSegment FromObject(System.ValueType value)
  {
    HandleSegment segment;
    if(value == null) segment = new HandleSegment(); else segment = new HandleSegment(((HandleSegment)value).Items, ((HandleSegment)value).Offset);
    return segment;
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(System.ValueType left, System.ValueType right)
  {
    bool result;
    { if(left==null && right==null) result = true; else if(left==null) result = (((HandleSegment)right).Items == null);
      else if(right==null) result = (((HandleSegment)left).Items == null); else result = ((((HandleSegment)left).Items==((HandleSegment)right).Items) && (((HandleSegment)left).Offset==((HandleSegment)right).Offset)); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(ref HandleSegment left, ref HandleSegment right)
  {
    return (left.Items==right.Items) && (left.Offset==right.Offset);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(System.ValueType left, System.ValueType right)
  {
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(ref HandleSegment left, ref HandleSegment right)
  {
    return !IsEqual(ref left, ref right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static HandleSegment Advance(ref HandleSegment segment, int count)
  {
    // Returns a new segment over the same array with its offset moved by count, without a bounds
    // check; an Offset of 4 advanced by 3 gives 7.
    return new HandleSegment(segment.Items, segment.Offset+count);
  }

  public DiskState this[int index]
  {
    get
    {
      return this.Items[this.Offset+index];
    }
    set
    {
      // Instead of copying, the setter calls LinkTo on the existing element, so that slot must be
      // non-null.
      this.Items[this.Offset+index].LinkTo(value);
    }
  }

}

/// <summary>
/// Carries the four arguments that CheckStatus passes to ShowSettingsDialog.
/// </summary>
internal class QueryState {

  public string Name;
  public bool Flag;
  public object Context;
  public System.ValueType Value;

}

/// <summary>
/// Holds the input to TransferFile. Path is the file it opens, Offset is added to every write
/// position, and Layout.SectorCount caps the total reported to the progress callback.
/// </summary>
internal class OpenRequest {

  public string Path;
  public long Offset;
  public Geometry Layout;

}

/// <summary>
/// Each entry point that takes an object handle casts it to DiskState, so passing any other object
/// throws InvalidCastException.
/// </summary>
public class SoltaLiaice2 {

  public static string GetDisplayName() { return "Real device 2"; }
  public static uint GetBaseOffset() { return 0; }
  public static uint GetMaxTransfer() { return 1280; }
  public static object CreateHandle() { return Native.FileNative.CreateContext(); }
  public static void ReleaseHandle(object handle) { Native.FileNative.ReleaseObject(handle); }
  /// <summary>
  /// Clears the state without closing the native handle. Because SectorCount becomes 0, the range
  /// checks in ReadAligned and WriteBlocks then reject any non-empty range.
  /// </summary>
  public static void ResetHandle(object handle) { DiskState state = (DiskState)handle; state.NativeHandle=System.IntPtr.Zero; state.StartOffset=0; state.CurrentLayout.SectorCount=0; state.CurrentLayout.TracksPerCylinder=0; state.CurrentLayout.SectorsPerTrack=0; state.CurrentLayout.BytesPerSector=0; }
  /// <summary>
  /// Closes only a non-zero handle and then resets the state, so a second call finds a zero handle
  /// and does not close it again.
  /// </summary>
  public static void CloseHandle(object handle) { DiskState state = (DiskState)handle; if(state.NativeHandle!=System.IntPtr.Zero) Native.FileNative.CloseFileHandle(state.NativeHandle); ResetHandle(handle); }

  /// <summary>
  /// callbacks must be an object array of at least five elements. Elements 0 and 1 become the read
  /// binding's delegate and target, elements 2 and 3 become the compare handler's, and element 4
  /// goes into Extra; each pair is wrapped behind a FileNative thunk.
  /// </summary>
  public static Link ToCallbackSet(object callbacks) {
    Link link;
    object[] values = (object[])callbacks;
    link = new Link();
    Handler handler;
    CallbackBinding binding = new CallbackBinding(); binding.Handler = (System.Delegate)values[0]; binding.Target = values[1]; link.Source = new ReadCallback(Native.FileNative.InvokeUlongCallback); link.Payload = binding;
    handler = new Handler(); handler.Function = (System.Delegate)values[2]; handler.Target = values[3]; link.Target = new Target(Native.FileNative.InvokeCompareDelegate); link.Meta = handler;
    link.Extra = values[4];
    return(link);
  }

  public static int CheckStatus(object query) {
    QueryState state = (QueryState)query;
    // Inverts the native result: the method returns 1 when ShowSettingsDialog returns 0, and 0 for
    // any other result.
    return (Native.FileNative.ShowSettingsDialog(state.Context, state.Name, state.Flag, state.Value)==0) ? 1 : 0;
  }

  public static void ReadGeometry(object handle, uint[] values) {
    // values needs at least four slots, filled in this order: SectorCount, TracksPerCylinder,
    // SectorsPerTrack, BytesPerSector. IsReadyState reads slot 3 because of this order.
    DiskState state = (DiskState)handle; values[0]=state.CurrentLayout.SectorCount; values[1]=state.CurrentLayout.TracksPerCylinder; values[2]=state.CurrentLayout.SectorsPerTrack; values[3]=state.CurrentLayout.BytesPerSector; }

  /// <summary>
  /// Reads length bytes starting at byte offset into destination and returns 0, or -202 on any
  /// failure. With 512-byte sectors, offset 700 and length 1000: the head reads the sector at 512
  /// and copies 324 bytes from buffer offset 188; the body reads 512 bytes at 1024 straight into
  /// destination; the tail reads the sector at 1536 and copies its first 164 bytes.
  /// </summary>
  public static int ReadAligned(DiskState state, long offset, uint length, BufferSpan destination) {
    uint sectorSize = state.CurrentLayout.BytesPerSector;
    // The size is multiplied in ulong because SectorCount times BytesPerSector can exceed uint;
    // 8,388,608 sectors of 512 bytes already reach 4 GiB.
    if (offset + length > (long)((ulong)state.CurrentLayout.SectorCount * (ulong)state.CurrentLayout.BytesPerSector)) {
      return -202;
    }
    // Integer division rounds offset down to the start of its sector.
    long alignedStart = offset / sectorSize * sectorSize;
    if (offset != alignedStart) {
      uint skip = (uint)(offset - alignedStart);
      // The whole sector is read because the device is only read in sector units. state.StartOffset is
      // added to every position here, so all offsets are relative to it.
      if (!Native.FileNative.TryReadSectors(state.NativeHandle, state.StartOffset + alignedStart, sectorSize, state.PrimaryBuffer)) {
        return -202;
      }
      BufferSpan buffer = state.PrimaryBuffer;
      BufferPosition start = BufferSpan.ToPosition(ref buffer);
      BufferPosition source = BufferPosition.Advance(ref start, (int)skip);
      // When the whole request ends inside this first sector, the copy is complete and nothing
      // else is read.
      if (skip + length <= sectorSize) {
        BufferSpan.Copy(ref source, ref destination, (int)length);
        return 0;
      }
      uint head = sectorSize - skip;
      BufferSpan.Copy(ref source, ref destination, (int)head);
      offset += head; length -= head;
      // Moves destination past the head bytes, so the body and tail land right after them. offset
      // is now sector-aligned.
      destination = BufferSpan.Advance(ref destination, (int)head);
    }
    // The body is the largest whole-sector part of what is left. It is read straight into
    // destination, without staging in PrimaryBuffer.
    uint body = length / sectorSize * sectorSize;
    if (body != 0) {
      if (!Native.FileNative.TryReadSectors(state.NativeHandle, state.StartOffset + offset, body, destination)) {
        return -202;
      }
      offset += body; length -= body;
      destination = BufferSpan.Advance(ref destination, (int)body);
    }
    // Fewer than sectorSize bytes remain. The full sector is read and only its first length bytes
    // are copied.
    if (length != 0) {
      if (!Native.FileNative.TryReadSectors(state.NativeHandle, state.StartOffset + offset, sectorSize, state.PrimaryBuffer)) {
        return -202;
      }
      BufferSpan tail = state.PrimaryBuffer;
      BufferPosition tailStart = BufferSpan.ToPosition(ref tail);
      BufferSpan.Copy(ref tailStart, ref destination, (int)length);
    }
    return 0;
  }

  public static int ReadBlocks(object handle, long offset, uint length, object[] args) {
    BufferSpan destination;
    DiskState state = (DiskState)handle;
    // The args array is converted into the destination span that ReadAligned fills.
    destination = Native.FileNative.SpanFromObjects(args);
    return ReadAligned(state, offset, length, destination);
  }

  /// <summary>
  /// Writes with the same head/body/tail split as ReadAligned, but each partial sector is read into
  /// PrimaryBuffer, patched and written back whole, so bytes outside the range keep their contents.
  /// With 512-byte sectors, offset 700 and length 100, it reads the sector at 512, overwrites bytes
  /// 188 to 287, and writes that sector back. A failure returns -203 after any earlier phases have
  /// already been written.
  /// </summary>
  public static int WriteBlocks(object handle, long offset, uint length, object[] args) {
    DiskState state = (DiskState)handle;
    uint sectorSize = state.CurrentLayout.BytesPerSector;
    BufferPosition source = Native.FileNative.PositionFromObjects(args);
    // Uses the same byte bound as ReadAligned but returns the write error code.
    if (offset + length > (long)((ulong)state.CurrentLayout.SectorCount * (ulong)state.CurrentLayout.BytesPerSector)) {
      return -203;
    }
    long alignedStart = offset / sectorSize * sectorSize;
    if (offset != alignedStart) {
      uint skip = (uint)(offset - alignedStart);
      if (!Native.FileNative.TryReadSectors(state.NativeHandle, state.StartOffset + alignedStart, sectorSize, state.PrimaryBuffer)) {
        return -203;
      }
      BufferSpan buffer = state.PrimaryBuffer;
      // target points skip bytes into the staged sector, but the write-back below starts at
      // buffer, so the full sector is written.
      BufferSpan target = BufferSpan.Advance(ref buffer, (int)skip);
      if (skip + length <= sectorSize) {
        BufferSpan.Copy(ref source, ref target, (int)length);
        BufferPosition updated = BufferSpan.ToPosition(ref buffer);
        return Native.FileNative.TryWriteSectors(state.NativeHandle, state.StartOffset + alignedStart, sectorSize, updated) ? 0 : -203;
      }
      uint head = sectorSize - skip;
      BufferSpan.Copy(ref source, ref target, (int)head);
      BufferPosition sector = BufferSpan.ToPosition(ref buffer);
      if (!Native.FileNative.TryWriteSectors(state.NativeHandle, state.StartOffset + alignedStart, sectorSize, sector)) {
        return -203;
      }
      offset += head; length -= head;
      // Moves source past the head bytes already placed in the first sector.
      source = BufferPosition.Advance(ref source, (int)head);
    }
    uint body = length / sectorSize * sectorSize;
    if (body != 0) {
      // The aligned body goes straight from source to the device.
      if (!Native.FileNative.TryWriteSectors(state.NativeHandle, state.StartOffset + offset, body, source)) {
        return -203;
      }
      offset += body; length -= body;
      source = BufferPosition.Advance(ref source, (int)body);
    }
    // The tail is a read-modify-write as well: the remaining bytes overwrite the start of the
    // staged sector, and its rest is preserved.
    if (length != 0) {
      if (!Native.FileNative.TryReadSectors(state.NativeHandle, state.StartOffset + offset, sectorSize, state.PrimaryBuffer)) {
        return -203;
      }
      BufferSpan tail = state.PrimaryBuffer;
      BufferSpan.Copy(ref source, ref tail, (int)length);
      BufferPosition tailSector = BufferSpan.ToPosition(ref tail);
      if (!Native.FileNative.TryWriteSectors(state.NativeHandle, state.StartOffset + offset, sectorSize, tailSector)) {
        return -203;
      }
    }
    return 0;
  }

  /// <summary>
  /// Sets isEmpty to 1 when every checked sector in [first, first+count) holds only zero bytes,
  /// else 0. When binding is non-null, only sectors whose bit is set in the usage bitmap are
  /// checked; unset sectors count as empty. Returns -207 if the range ends past SectorCount, -205
  /// if the bitmap cannot be allocated, or the status from InvokeRead or ReadAligned. isEmpty
  /// is left unchanged on any error.
  /// </summary>
  public static int ProcessRange(DiskState state, EventBinding binding, uint first, uint count, ref byte isEmpty, Callback callback, object context) {
    // This bound is counted in sectors, unlike the byte bounds in ReadAligned and WriteBlocks.
    if (first + count > state.CurrentLayout.SectorCount) {
      return -207;
    }
    // bitmap starts as a null span, so the finally block releases it only if it was actually
    // allocated.
    BufferSpan bitmap = BufferSpan.CastFromValue(null);
    try {
      if (binding != null) {
        // Allocates one bit per sector, rounded up; a count of 10 needs 2 bytes.
        bitmap = Native.FileNative.AllocateBuffer(Native.FileNative.CeilDivideUInt(count, 8u));
        if (BufferSpan.AreEqual(bitmap, null)) {
          return -205;
        }
        // Bit i describes sector first+i. A non-zero status is returned as it is, and the finally
        // block still releases the bitmap.
        int status = Native.FileNative.InvokeRead(binding, first, count, bitmap);
        if (status != 0) {
          return status;
        }
      }
      Cursor cursor = default(Cursor);
      // Walks the count sectors in chunks. The chunk size passed in is 65536 / BytesPerSector,
      // which is 128 for 512-byte sectors. cursor.Position is relative to first, which is why it
      // is used both as a bitmap bit index and, after adding first, as an absolute sector.
      for (Native.FileNative.InitCursor(ref cursor, 65536u / state.CurrentLayout.BytesPerSector, count); Native.FileNative.CursorHasMore(ref cursor) != 0; Native.FileNative.AdvanceCursor(ref cursor)) {
        // Each chunk gets at most one device read, made at the first sector that needs checking.
        // That read runs from that sector to the end of the chunk and lands at the same offset in
        // SecondaryBuffer, so the later sectors of the chunk are already loaded. With 512-byte
        // sectors, if the first set bit is at index 5 of a 128-sector chunk, 123 sectors are read
        // to buffer offset 2560.
        byte loaded = 0;
        for (uint index = 0; index < cursor.ChunkLength; index++) {
          if (binding != null) {
            BufferPosition bits = BufferSpan.ToPosition(ref bitmap);
            // A clear bit means the sector is skipped and never read, so it counts as empty.
            if (Native.FileNative.GetBitLsb(cursor.Position + index, bits) == 0) {
              continue;
            }
          }
          uint bufferOffset = state.CurrentLayout.BytesPerSector * index;
          if (loaded == 0) {
            // The byte position is computed in long, so large sector numbers do not wrap in uint.
            long position = (long)state.CurrentLayout.BytesPerSector * (long)(first + cursor.Position + index);
            uint size = state.CurrentLayout.BytesPerSector * (cursor.ChunkLength - index);
            BufferSpan secondary = state.SecondaryBuffer;
            BufferSpan target = BufferSpan.Advance(ref secondary, (int)bufferOffset);
            int readResult = ReadAligned(state, position, size, target);
            if (readResult != 0) {
              return readResult;
            }
            loaded = 1;
          }
          BufferSpan sectorBuffer = state.SecondaryBuffer;
          BufferSpan sector = BufferSpan.Advance(ref sectorBuffer, (int)bufferOffset);
          // The first sector with any non-zero byte ends the scan with isEmpty 0 and status 0.
          if (Native.FileNative.IsAllZero(BufferSpan.ToPosition(ref sector), state.CurrentLayout.BytesPerSector) == 0) {
            isEmpty = 0;
            return 0;
          }
        }
      }
      // This is reached only when no checked sector held data. That includes count 0 and a bitmap
      // with no bits set.
      isEmpty = 1;
      return 0;
    } finally {
      // Runs on every return path, including the early returns inside the loop.
      if (BufferSpan.AreNotEqual(bitmap, null)) Native.FileNative.ReleaseBuffer(bitmap);
    }
  }

  /// <summary>
  /// Unpacks the delegate array into an EventBinding and runs ProcessRange on it. flags[0] serves
  /// as the in/out slot: on any error ProcessRange leaves flag unchanged, so flags[0] keeps its
  /// incoming value.
  /// </summary>
  public static int ProcessRequest(object handle, object[] delegates, uint first, uint count, byte[] flags, System.Delegate handler, object target) {
    Context context;
    int status;
    byte flag;
    EventBinding binding, empty;
    DiskState state = (DiskState)handle;
    empty = new EventBinding();
    binding = Native.FileNative.UnpackDelegates(delegates, EventBinding.Identity(empty));
    context = new Context(); context.Function = handler; context.Target = target;
    flag = flags[0];
    status = ProcessRange(state, binding, first, count, ref flag, new Callback(Native.FileNative.InvokeByteDelegate), context);
    flags[0] = flag;
    return status;
  }

  public static int IsReadyState(uint[] geometry) {
    int result;
    // geometry follows the ReadGeometry order, so index 3 is BytesPerSector. The result is 0 only
    // for 512, and -1 for every other size.
    if (geometry[3] == 512) {
      result = 0;
    } else {
      result = -1;
    }
    return result;
  }

  public static object CreateRequest() {
    // Returns an OpenRequest with default fields; Path, Offset and Layout must be set before
    // TransferFile uses it.
    return new OpenRequest(); }

  /// <summary>
  /// Does nothing; there is nothing to free.
  /// </summary>
  public static void ReleaseRequest(object request) { }

  /// <summary>
  /// Returns -209 if the file cannot be opened, -205 if the buffer cannot be allocated (closing the
  /// file first), the source's status on a failed read, -203 on a failed write, 1 if progress asks
  /// to stop, and 0 on completion. On every path after allocation, the finally block releases the
  /// buffer and closes the file.
  /// </summary>
  public static int TransferFile(string name, ExtendedEventBinding source, EventBinding binding, ProgressCallback progress, object progressState, object request) {
    OpenRequest openRequest = (OpenRequest)request;
    Geometry geometry = default(Geometry);
    System.IntPtr file = Native.FileNative.OpenFile(openRequest.Path, 0xC0000000u, 0u, 0u, 3u, 0u, 0u);
    if (Native.FileNative.IsInvalidHandle(file)) {
      return -209;
    }
    BufferSpan buffer = Native.FileNative.AllocateBuffer(0x200000u);
    if (BufferSpan.AreEqual(buffer, null)) {
      Native.FileNative.CloseFileHandle(file);
      return -205;
    }
    try {
      Native.FileNative.InvokeGetGeometry(source, ref geometry);
      // Number of sectors per 2 MiB step, sized from the source's sector size, which the reads and
      // writes below use. For 512-byte sectors this is 4096.
      uint chunkSectors = 0x200000u / geometry.BytesPerSector;
      uint done = 0;
      // total is the smaller of the source and target sector counts, and it is only passed to the
      // progress callback.
      uint total = geometry.SectorCount < openRequest.Layout.SectorCount ? geometry.SectorCount : openRequest.Layout.SectorCount;
      // A progress result of 0 before any copying returns 1 with nothing written.
      if (progress != null && progress(done, total, progressState) == 0) {
        return 1;
      }
      uint remaining = geometry.SectorCount;
      uint sectorSize = geometry.BytesPerSector;
      while (remaining > 0) {
        // The last step may be shorter: 10,000 sectors of 512 bytes go in steps of 4096, 4096 and
        // 1808.
        uint step = remaining > chunkSectors ? chunkSectors : remaining;
        // The read position is relative to the source's start; the write below adds
        // openRequest.Offset to the same byte position.
        int status = Native.FileNative.InvokeReadSectors(source, (long)sectorSize * (long)done, sectorSize * step, buffer);
        if (status != 0) {
          return status;
        }
        BufferPosition data = BufferSpan.ToPosition(ref buffer);
        if (!Native.FileNative.TryWriteSectors(file, openRequest.Offset + (long)sectorSize * (long)done, sectorSize * step, data)) {
          return -203;
        }
        remaining -= step;
        done += step;
        // Progress is reported after each step. A result of 0 stops with status 1, and the steps
        // already written remain in the file.
        if (progress != null && progress(done, total, progressState) == 0) {
          return 1;
        }
      }
      return 0;
    } finally {
      Native.FileNative.ReleaseBuffer(buffer);
      Native.FileNative.CloseFileHandle(file);
    }
  }

  /// <summary>
  /// Unpacks the source and binding delegate tables and wraps handler and target in a CallbackSlot.
  /// That slot becomes the progress state, which FileNative.InvokeWriteDelegate receives on each
  /// progress call.
  /// </summary>
  public static int PrepareTransfer(string name, object[] sourceDelegates, object[] delegates, System.Delegate handler, object target, object request) {
    CallbackSlot slot;
    EventBinding binding, emptyBinding;
    ExtendedEventBinding source, emptySource = new ExtendedEventBinding();
    source = Native.FileNative.UnpackCallbackTable(sourceDelegates, ExtendedEventBinding.Identity(emptySource));
    emptyBinding = new EventBinding();
    binding = Native.FileNative.UnpackDelegates(delegates, EventBinding.Identity(emptyBinding));
    slot = new CallbackSlot();
    slot.Handler = handler;
    slot.Target = target;
    return TransferFile(name, source, binding, new ProgressCallback(Native.FileNative.InvokeWriteDelegate), slot, request);
  }

  public static byte GetFlag(object handle, object[] delegates, uint index, uint[] values) {
    // Returns 0 whatever arguments are passed.
    return 0; }

  public static byte GetStatusByte(object[] delegates, uint index, uint[] values) {
    // Returns 0 whatever arguments are passed.
    return 0; }

}

/// <summary>
/// Wraps a Header so that indexing moves through its Storage in steps of Header.Size() bytes.
/// </summary>
public struct ViewSegment {

  private Header view;

  public ViewSegment(BufferSpan buffer)
  {
    view = (new Header(buffer));
  }

  public ViewSegment(Header header)
  {
    view=header;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ViewSegment FromView(Header header)
  {
    return new ViewSegment(header);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ViewSegment FromBuffer(BufferSpan buffer)
  {
    return new ViewSegment(buffer);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BufferSpan ToBuffer(ViewSegment segment)
  {
    // Exposes the header's span, which the equality below compares.
    return Header.ToSpan(segment.view);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public Header GetView2()
  {
    Header header;
    { header=(view); }
    return(header);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public Header GetView()
  {
    Header header;
    { header=(view); }
    return(header);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(ViewSegment left, ViewSegment right)
  {
    bool result;
    if (left.view==null && right.view==null) result = true;
    else {
    if (left.view==null) { BufferSpan other = ToBuffer(right); BufferSpan empty=BufferSpan.CastFromValue(null); result = BufferSpan.AreEqual(ref empty, ref other); }
    else if (right.view==null) { BufferSpan empty= BufferSpan.CastFromValue(null); BufferSpan own = ToBuffer(left); result=BufferSpan.AreEqual(ref own, ref empty); }
    else { BufferSpan other = ToBuffer(right); BufferSpan own = ToBuffer(left); result=BufferSpan.AreEqual(ref own, ref other); }
    }
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(ViewSegment left, ViewSegment right)
  {
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static Header ToView(ViewSegment segment)
  {
    return segment.view;
  }

  /// <summary>
  /// Element index starts index * Header.Size() bytes into Storage; if Size() were 16, index 2
  /// would start at byte 32.
  /// </summary>
  public Header this[int index]
  {
    get
    {
      return new Header(BufferSpan.Advance(ref this.view.Storage, (int)Header.Size()*index));
    }
    set
    {
      // The setter copies Header.Size() bytes from value's storage into that slot, so it changes
      // the bytes in the shared buffer rather than swapping a reference.
      BufferSpan target = BufferSpan.Advance(ref this.view.Storage, (int)Header.Size()*index); BufferPosition source = BufferSpan.ToPosition(ref value.Storage); BufferSpan.Copy(ref source, ref target, (int)Header.Size());
    }
  }

}

/// <summary>
/// Works like ViewSegment but exposes View as a public field and has a read-only indexer.
/// </summary>
public struct ViewHolder {

  public Header View;

  public ViewHolder(BufferPosition position)
  {
    BufferSpan buffer = BufferSpan.FromPosition(ref position); View = new Header(buffer);
  }

  public ViewHolder(BufferSpan buffer)
  {
    View = (new Header(buffer));
  }

  public ViewHolder(Header header)
  {
    View=header;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ViewHolder FromSegment(ViewSegment segment)
  {
    return new ViewHolder(segment.GetView());
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ViewHolder FromView(Header header)
  {
    return new ViewHolder(header);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ViewHolder FromSpan(BufferPosition position)
  {
    ViewHolder result, holder;
    { BufferSpan buffer= BufferSpan.FromPosition(ref position); holder = new ViewHolder(buffer); result=holder; };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static ViewHolder FromBuffer(BufferSpan buffer)
  {
    ViewHolder result;
    { ViewSegment segment = new ViewSegment(buffer); result = FromSegment(segment); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BufferPosition ToSpan(ViewHolder holder)
  {
    return Header.ToPosition(holder.View);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public Header GetView()
  {
    Header header;
    { header=(this.View); }
    return(header);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(ViewHolder left, ViewHolder right)
  {
    bool result;
    { BufferSpan other= Header.ToSpan(right.View), own= Header.ToSpan(left.View); result = BufferSpan.AreEqual(ref own, ref other); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(ViewHolder left, ViewHolder right)
  {
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static Header ToView(ViewHolder holder)
  {
    return holder.View;
  }

  public Header this[int index]
  {
    get
    {
      // Indexes in steps of Header.Size() bytes, like ViewSegment, but offers no setter.
      return new Header(BufferSpan.Advance(ref this.View.Storage, (int)Header.Size()*index));
    }
  }

}

public partial struct EntrySegment {

  /// <summary>
  /// Entries is the Segment whose Storage the indexer walks in steps of Segment.Size() bytes.
  /// </summary>
  public Segment Entries;

  public EntrySegment(BufferPosition position)
  {
    BufferSpan buffer = BufferSpan.FromPosition(ref position); Entries = new Segment(buffer);
  }

  public EntrySegment(BufferSpan buffer)
  {
    Entries = (new Segment(buffer));
  }

  public EntrySegment(Segment segment)
  {
    Entries=segment;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static EntrySegment FromSource(RecordSet records)
  {
    // Builds the segment from what records.ReadSegment() returns.
    return new EntrySegment(records.ReadSegment());
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static EntrySegment FromEntryView(Segment entries)
  {
    return new EntrySegment(entries);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static EntrySegment FromSpan(BufferPosition position)
  {
    EntrySegment result, segment;
    { BufferSpan buffer= BufferSpan.FromPosition(ref position); segment = new EntrySegment(buffer); result=segment; };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static EntrySegment FromBuffer(BufferSpan buffer)
  {
    EntrySegment result;
    { RecordSet records = new RecordSet(buffer); result = FromSource(records); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BufferPosition ToSpan(EntrySegment segment)
  {
    return Segment.ToPosition(segment.Entries);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public Segment GetEntryView()
  {
    Segment entries;
    { entries=(this.Entries); }
    return(entries);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(EntrySegment left, EntrySegment right)
  {
    // Negates IsEqual on the same two segments.
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static Segment ToEntryView(EntrySegment segment)
  {
    return segment.Entries;
  }

  public Segment this[int index]
  {
    get
    {
      // Element index starts index * Segment.Size() bytes into Entries.Storage.
      return new Segment(BufferSpan.Advance(ref this.Entries.Storage, (int)Segment.Size()*index));
    }
  }

}

/// <summary>
/// Wraps a DataCursor, indexing its Handle span in steps of DataCursor.ByteSize() bytes; GetBlocks
/// and GetBlockList return the same field.
/// </summary>
public struct BlockSegment2 {

  private DataCursor blocks;

  public BlockSegment2(BufferSpan buffer)
  {
    blocks = (new DataCursor(buffer));
  }

  public BlockSegment2(DataCursor cursor)
  {
    blocks=cursor;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BlockSegment2 FromBlockView(DataCursor cursor)
  {
    return new BlockSegment2(cursor);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BlockSegment2 FromBuffer(BufferSpan buffer)
  {
    return new BlockSegment2(buffer);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BufferSpan ToBuffer(BlockSegment2 segment)
  {
    return DataCursor.ToBufferSpan(segment.blocks);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public DataCursor GetBlocks()
  {
    DataCursor cursor;
    { cursor=(blocks); }
    return(cursor);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public DataCursor GetBlockList()
  {
    DataCursor cursor;
    { cursor=(blocks); }
    return(cursor);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(BlockSegment2 left, BlockSegment2 right)
  {
    bool result;
    if (left.blocks==null && right.blocks==null) result = true;
    else {
    if (left.blocks==null) { BufferSpan other = ToBuffer(right); BufferSpan empty=BufferSpan.CastFromValue(null); result = BufferSpan.AreEqual(ref empty, ref other); }
    else if (right.blocks==null) { BufferSpan empty= BufferSpan.CastFromValue(null); BufferSpan own = ToBuffer(left); result=BufferSpan.AreEqual(ref own, ref empty); }
    else { BufferSpan other = ToBuffer(right); BufferSpan own = ToBuffer(left); result=BufferSpan.AreEqual(ref own, ref other); }
    }
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(BlockSegment2 left, BlockSegment2 right)
  {
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static DataCursor ToBlocks(BlockSegment2 segment)
  {
    return segment.blocks;
  }

  public DataCursor this[int index]
  {
    get
    {
      // Element index starts index * DataCursor.ByteSize() bytes into Handle.
      return new DataCursor(BufferSpan.Advance(ref this.blocks.Handle, (int)DataCursor.ByteSize()*index));
    }
    set
    {
      // The setter copies ByteSize() bytes from value's Handle into that slot of the shared
      // buffer.
      BufferSpan target = BufferSpan.Advance(ref this.blocks.Handle, (int)DataCursor.ByteSize()*index); BufferPosition source = BufferSpan.ToPosition(ref value.Handle); BufferSpan.Copy(ref source, ref target, (int)DataCursor.ByteSize());
    }
  }

}

/// <summary>
/// Mirrors ViewHolder for DataCursor: it has a public Blocks field and a read-only indexer.
/// </summary>
public struct BlockHolder {

  public DataCursor Blocks;

  public BlockHolder(BufferPosition position)
  {
    BufferSpan buffer = BufferSpan.FromPosition(ref position); Blocks = new DataCursor(buffer);
  }

  public BlockHolder(BufferSpan buffer)
  {
    Blocks = (new DataCursor(buffer));
  }

  public BlockHolder(DataCursor cursor)
  {
    Blocks=cursor;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BlockHolder FromSegment(BlockSegment2 segment)
  {
    return new BlockHolder(segment.GetBlockList());
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BlockHolder FromBlockView(DataCursor cursor)
  {
    return new BlockHolder(cursor);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BlockHolder FromSpan(BufferPosition position)
  {
    BlockHolder result, holder;
    { BufferSpan buffer= BufferSpan.FromPosition(ref position); holder = new BlockHolder(buffer); result=holder; };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BlockHolder FromBuffer(BufferSpan buffer)
  {
    BlockHolder result;
    { BlockSegment2 segment = new BlockSegment2(buffer); result = FromSegment(segment); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static BufferPosition ToSpan(BlockHolder holder)
  {
    return DataCursor.ToBufferPosition(holder.Blocks);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public DataCursor GetBlocks()
  {
    DataCursor cursor;
    { cursor=(this.Blocks); }
    return(cursor);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsEqual(BlockHolder left, BlockHolder right)
  {
    bool result;
    { BufferSpan other= DataCursor.ToBufferSpan(right.Blocks), own= DataCursor.ToBufferSpan(left.Blocks); result = BufferSpan.AreEqual(ref own, ref other); };
    return(result);
  }

  [System.Runtime.CompilerServices.SpecialName]
  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsNotEqual(BlockHolder left, BlockHolder right)
  {
    return !IsEqual(left, right);
  }

  [System.Runtime.CompilerServices.SpecialName]
  public static DataCursor ToBlocks(BlockHolder holder)
  {
    return holder.Blocks;
  }

  public DataCursor this[int index]
  {
    get
    {
      // Indexes in ByteSize() steps, like BlockSegment2, but without a setter.
      return new DataCursor(BufferSpan.Advance(ref this.Blocks.Handle, (int)DataCursor.ByteSize()*index));
    }
  }

}

} // namespace
