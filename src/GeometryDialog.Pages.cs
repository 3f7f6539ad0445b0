/*
 * Two-page dialog that picks a disk source and its geometry, then opens it. Page 0 records the
 * chosen source (physical drive, partition or a typed name) and copies that entry's offset and
 * geometry into the page 1 fields. Page 1 parses those fields and opens the path for the recorded
 * source. It then stores the open DiskState in slot 0 of the segment built from context.
 * SelectedSource and the two indexes carry the choice between pages, so page 1 reads them, not the
 * radio buttons.
 */
using System;
using System.Windows.Forms;

namespace Buffers
{
internal partial class GeometryDialog
{
  /// <summary>
  /// Page 1 takes the checked source and fills page 2 from it. Page 2 checks the numbers, opens the
  /// device and hands the handle, offset and geometry to the caller's DiskState.
  /// </summary>
  private void OnNextClick(System.Object sender, System.EventArgs e)
  {
    if (this.currentPage == 0)
    {
      // A typed name starts from an empty entry with 512-byte sectors and zero geometry; the drive
      // and partition branches replace the whole entry, preset included.
      DiskEntry entry = new DiskEntry();
      entry.Geometry.BytesPerSector = 512;
      if (this.physicalDriveRadioButton.Checked)
      {
        this.SelectedSource = 0;
        this.PhysicalDriveIndex = this.physicalDriveComboBox.SelectedIndex;
        entry = this.driveOptions[this.PhysicalDriveIndex];
      }
      else if (this.partitionRadioButton.Checked)
      {
        this.SelectedSource = 1;
        this.PartitionIndex = this.partitionComboBox.SelectedIndex;
        entry = this.partitionOptions[this.PartitionIndex];
      }
      else
      {
        // An empty name keeps the dialog on page 0 with the cursor in the box.
        if (this.nameTextBox.Text.Length == 0)
        {
          this.nameTextBox.Focus();
          return;
        }
        this.SelectedSource = 2;
        entry.Caption = this.nameTextBox.Text;
      }
      // Going Back and pressing Next again refills these fields, so edits made on page 1 are lost.
      this.offsetTextBox.Text = entry.Offset.ToString();
      this.sectorNumTextBox.Text = entry.Geometry.SectorCount.ToString();
      this.headNumTextBox.Text = entry.Geometry.TracksPerCylinder.ToString();
      this.sectorTextBox.Text = entry.Geometry.SectorsPerTrack.ToString();
      this.bytesPerSectorComboBox.SelectedIndex = GetSectorSizeIndex(entry.Geometry.BytesPerSector);
      this.nameLabel.Text = string.Format(ResourceStrings.GetString("OddGpNameLabel"), entry.Caption);
      this.sourcePanel.Hide();
      this.geometryPanel.Show();
      this.currentPage = 1;
      return;
    }
    long offset = 0;
    uint sectors = 0, heads = 0, sectorsPerTrack = 0;
    // Any field that fails to parse leaves the dialog on page 1 with nothing opened.
    if (!TryParseLong(this.offsetTextBox, ref offset) || !TryParseUInt(this.sectorNumTextBox, ref sectors)
      || !TryParseUInt(this.headNumTextBox, ref heads) || !TryParseUInt(this.sectorTextBox, ref sectorsPerTrack))
    {
      return;
    }
    this.Geometry.SectorCount = sectors;
    this.Geometry.TracksPerCylinder = heads;
    this.Geometry.SectorsPerTrack = sectorsPerTrack;
    // Sizes are powers of two from 128: index 0 gives 128, index 2 gives 512, index 5 gives 4096.
    this.Geometry.BytesPerSector = 128u << this.bytesPerSectorComboBox.SelectedIndex;
    // Widened to long first: 8,388,608 sectors of 512 bytes is 4 GiB, past the uint range.
    this.TotalSize = (long)sectors * this.Geometry.BytesPerSector;
    string path;
    if (this.SelectedSource == 0)
    {
      path = this.driveOptions[this.PhysicalDriveIndex].DevicePath;
    }
    else if (this.SelectedSource == 1)
    {
      path = this.partitionOptions[this.PartitionIndex].DevicePath;
    }
    else
    {
      path = this.nameTextBox.Text;
    }
    // 0xC0000000 is the Win32 GENERIC_READ | GENERIC_WRITE mask and 3 is OPEN_EXISTING, so the
    // path must already exist.
    IntPtr handle = Native.FileNative.OpenFile(path, 0xC0000000u, 0u, 0u, 3u, 0u, 0u);
    if (Native.FileNative.IsInvalidHandle(handle))
    {
      // The dialog stays on page 1 showing the system error text, so the user can try again.
      this.messageLabel.Text = Native.FileNative.GetLastErrorMessage();
      return;
    }
    DiskState opened = new DiskState();
    opened.NativeHandle = handle;
    opened.StartOffset = offset;
    opened.CurrentLayout = this.Geometry;
    HandleSegment segment = HandleSegment.FromObject(this.context);
    segment[0] = opened;
    this.DialogResult = DialogResult.OK;
  }

  private void OnBackClick(System.Object sender, System.EventArgs e)
  {
    if (this.currentPage == 1)
    {
      this.geometryPanel.Hide();
      this.sourcePanel.Show();
      this.currentPage = 0;
    }
  }
}
}
