/*
 * Runs a two-page dialog. The first page picks a disk source: a scanned physical drive, a scanned
 * partition or a typed name. The second page takes geometry values: offset, sector count, heads,
 * sectors and bytes per sector. The constructor builds both pages as panels, shows only the source
 * panel, and fills the combo boxes from FileNative.ScanDiskDrives. A non-empty name, or a false
 * scan result, leaves only the name option enabled. Next and Back are wired to OnNextClick and
 * OnBackClick, currentPage starts at 0, and the public fields carry the chosen source, indexes,
 * size and Geometry back to the caller.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Text;

namespace Buffers
{
internal partial class GeometryDialog : ValidatedForm
{
  private String initialName;
  private bool optionFlag;
  private System.ValueType context;
  /// <summary>
  /// When the constructor picks the initial radio button, 0 selects the physical drive option and 1
  /// the partition option, each only if it has entries; anything else selects the name option.
  /// </summary>
  public int SelectedSource;
  public int PhysicalDriveIndex;
  public int PartitionIndex;
  public long TotalSize;
  /// <summary>
  /// Starts with zero sectors, heads and sectors per track, and 512 bytes per sector, the same size
  /// the combo box preselects.
  /// </summary>
  public Geometry Geometry;
  private System.Windows.Forms.Panel sourcePanel;
  private System.Windows.Forms.RadioButton physicalDriveRadioButton;
  private System.Windows.Forms.ComboBox physicalDriveComboBox;
  private System.Windows.Forms.Label physicalDriveLabel;
  private System.Windows.Forms.RadioButton partitionRadioButton;
  private System.Windows.Forms.ComboBox partitionComboBox;
  private System.Windows.Forms.Label partitionLabel;
  private System.Windows.Forms.RadioButton nameRadioButton;
  private System.Windows.Forms.TextBox nameTextBox;
  private System.Windows.Forms.Panel geometryPanel;
  private DigitsTextBox offsetTextBox;
  private DigitsTextBox sectorNumTextBox;
  private DigitsTextBox headNumTextBox;
  private DigitsTextBox sectorTextBox;
  private System.Windows.Forms.ComboBox bytesPerSectorComboBox;
  private System.Windows.Forms.Label messageLabel;
  private System.Windows.Forms.Label nameLabel;
  private int currentPage;
  /// <summary>
  /// Fixed room for 8 drive entries and 16 partition entries; driveCount and partitionCount record
  /// how many ScanDiskDrives filled.
  /// </summary>
  private DiskEntry[] driveOptions;
  private uint driveCount;
  private DiskEntry[] partitionOptions;
  private uint partitionCount;
  public GeometryDialog(String name, bool option, System.ValueType state)
  {
    this.initialName = name;
    this.optionFlag = option;
    this.context = state;
    this.SelectedSource = 0;
    this.PhysicalDriveIndex = 0;
    this.PartitionIndex = 0;
    this.TotalSize = 0;
    this.Geometry.SectorCount = 0;
    this.Geometry.TracksPerCylinder = 0;
    this.Geometry.SectorsPerTrack = 0;
    this.Geometry.BytesPerSector = 512;
        Text = ResourceStrings.GetString("OddTitle");

        // The form size goes through ValidatedForm.ScaleX and ScaleY, like the panel locations and
        // sizes below.
        System.Drawing.Size size = new System.Drawing.Size(ValidatedForm.ScaleX(43), ValidatedForm.ScaleY(32));
        Size = size;
    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
    StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        System.Windows.Forms.Button nextButton = ControlFactory.CreateButton(34, 27, 
            7,2, "OddNextButton", 2);
        nextButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | 
            System.Windows.Forms.AnchorStyles.Right);
        nextButton.Click += new EventHandler(this.OnNextClick);
    System.Windows.Forms.Button backButton = ControlFactory.CreateButton(26, 27, 7,2, "OddBackButton", 3);
    backButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
    backButton.Click += new System.EventHandler(this.OnBackClick);
    this.BuildSourcePanel();
    this.BuildGeometryPanel();
    this.Controls.Add(this.sourcePanel);
    this.Controls.Add(this.geometryPanel);
    this.Controls.Add(nextButton);
    this.Controls.Add(backButton);
    // Both panels share the same location and size, so hiding one and showing the other swaps the
    // page in the same area.
    this.geometryPanel.Hide();
    this.driveOptions = new DiskEntry[8];
    this.partitionOptions = new DiskEntry[16];
    this.currentPage = 0;
    // A preset name skips the drive scan entirely and leaves only the name option, prefilled with
    // that name.
    if (name != null && name.Length != 0)
    {
    this.physicalDriveRadioButton.Enabled = false;
    this.physicalDriveComboBox.Enabled = false;
    this.physicalDriveLabel.Enabled = false;
    this.partitionRadioButton.Enabled = false;
    this.partitionComboBox.Enabled = false;
    this.partitionLabel.Enabled = false;
    this.nameRadioButton.Checked = true;
    this.nameTextBox.Text = name;
    }
    else
    {
    this.driveCount = 0;
    this.partitionCount = 0;
    // ScanDiskDrives fills the arrays and sets both counts by reference; a false result sends
    // control to the name-only branch below.
    if (Native.FileNative.ScanDiskDrives(this.driveOptions, ref this.driveCount, this.partitionOptions, ref this.partitionCount))
    {
    uint num;
    // Items are added in array order, so a combo index is also the index into driveOptions that
    // OnPhysicalDriveSelected uses.
    for (num = 0;num < this.driveCount;num ++)
    {
    this.physicalDriveComboBox.Items.Add(this.driveOptions[(int)num].Caption);
    }
    if (this.driveCount > 0)
    {
    // PhysicalDriveIndex was set to 0 above, so this picks entry 0; the range check keeps a stored
    // index inside the scanned count and otherwise falls back to 0.
    if (this.PhysicalDriveIndex < (int)this.driveCount)
    {
    num = (uint)this.PhysicalDriveIndex;
    }
    else
    {
    num = 0;
    }
    this.physicalDriveComboBox.SelectedIndex = (int)num;
    this.physicalDriveLabel.Text = this.driveOptions[(int)num].Label;
    }
    else
    {
    this.physicalDriveRadioButton.Enabled = false;
    this.physicalDriveComboBox.Enabled = false;
    this.physicalDriveLabel.Enabled = false;
    }
    // Partitions follow the same pattern: items mirror partitionOptions, so combo indexes line up
    // with the array.
    for (num = 0;num < this.partitionCount;num ++)
    {
    this.partitionComboBox.Items.Add(this.partitionOptions[(int)num].Caption);
    }
    if (this.partitionCount > 0)
    {
    if (this.PartitionIndex < (int)this.partitionCount)
    {
    num = (uint)this.PartitionIndex;
    }
    else
    {
    num = 0;
    }
    this.partitionComboBox.SelectedIndex = (int)num;
    this.partitionLabel.Text = this.partitionOptions[(int)num].Label;
    }
    else
    {
    this.partitionRadioButton.Enabled = false;
    this.partitionComboBox.Enabled = false;
    this.partitionLabel.Enabled = false;
    }
    // The preferred source wins only if it has entries. With SelectedSource 0 and no drives, the
    // name option is checked even when partitions exist.
    if (this.SelectedSource == 0 && this.driveCount > 0)
    {
    this.physicalDriveRadioButton.Checked = true;
    }
    else if (this.SelectedSource == 1 && this.partitionCount > 0)
    {
    this.partitionRadioButton.Checked = true;
    }
    else
    {
    this.nameRadioButton.Checked = true;
    }
    this.nameTextBox.Text = "";
    }
    else
    {
    // Only the name option remains on this path; name is null or empty here, because a non-empty
    // name took the first branch.
    this.physicalDriveRadioButton.Enabled = false;
    this.physicalDriveComboBox.Enabled = false;
    this.physicalDriveLabel.Enabled = false;
    this.partitionRadioButton.Enabled = false;
    this.partitionComboBox.Enabled = false;
    this.partitionLabel.Enabled = false;
    this.nameRadioButton.Checked = true;
    this.nameTextBox.Text = name;
    }
    }
  }
  /// <summary>
  /// Builds the source page. Each combo box refreshes its description label on
  /// SelectionChangeCommitted and again on DropDownClosed.
  /// </summary>
  private void BuildSourcePanel()
  {
    System.Windows.Forms.Label label;
    System.Drawing.Size size;
    System.Drawing.Point location;
    System.Windows.Forms.Panel panel;
    label = ControlFactory.CreateLabel(1, 1, 21, 2, "OddSpDeviceLabel", 0);
    this.physicalDriveRadioButton = ControlFactory.CreateRadioButton(1, 3, 37, 2, "OddSpPhysicalDriveRadioButton", 1);
    this.partitionRadioButton = ControlFactory.CreateRadioButton(1, 10, 37, 2, "OddSpPartitionRadioButton", 2);
    this.nameRadioButton = ControlFactory.CreateRadioButton(1, 17, 37, 2, "OddSpNameRadioButton", 3);
    this.physicalDriveComboBox = ControlFactory.CreateComboBox(3, 5, 35, 9, 4);
    this.physicalDriveComboBox.SelectionChangeCommitted += new System.EventHandler(this.OnPhysicalDriveSelected);
    this.physicalDriveComboBox.DropDownClosed += new System.EventHandler(this.OnPhysicalDriveSelected);
    this.physicalDriveLabel = ControlFactory.CreateLabel(3, 7, 35, 3, null, 5);
    this.partitionComboBox = ControlFactory.CreateComboBox(3, 12, 35, 9, 6);
    this.partitionComboBox.SelectionChangeCommitted += new System.EventHandler(this.OnPartitionSelected);
    this.partitionComboBox.DropDownClosed += new System.EventHandler(this.OnPartitionSelected);
    this.partitionLabel = ControlFactory.CreateLabel(3, 14, 35, 3, null, 7);
    this.nameTextBox = ControlFactory.CreateTextBox(3, 19, 35, 2, 8);
    panel = new System.Windows.Forms.Panel();
    location = new System.Drawing.Point(ValidatedForm.ScaleX(1), ValidatedForm.ScaleY(1));
    panel.Location = location;
    size = new System.Drawing.Size(ValidatedForm.ScaleX(40), ValidatedForm.ScaleY(25));
    panel.Size = size;
    panel.Controls.Add(label);
    panel.Controls.Add(this.physicalDriveRadioButton);
    panel.Controls.Add(this.partitionRadioButton);
    panel.Controls.Add(this.nameRadioButton);
    panel.Controls.Add(this.physicalDriveComboBox);
    panel.Controls.Add(this.physicalDriveLabel);
    panel.Controls.Add(this.partitionComboBox);
    panel.Controls.Add(this.partitionLabel);
    panel.Controls.Add(this.nameTextBox);
    this.sourcePanel = panel;
  }
  /// <summary>
  /// Builds the geometry page. Every numeric field is a DigitsTextBox except bytes per sector,
  /// which is a fixed list of powers of two.
  /// </summary>
  private void BuildGeometryPanel()
  {
    System.Windows.Forms.Label offsetLabel;
    System.Windows.Forms.Label sectorNumLabel;
    System.Windows.Forms.Label offsetExplanationLabel;
    System.Windows.Forms.Label headNumLabel;
    System.Windows.Forms.Label sectorLabel;
    System.Windows.Forms.Label titleLabel;
    System.Windows.Forms.Label explanationLabel;
    System.Windows.Forms.Label bytesPerSectorLabel;
    System.Windows.Forms.Panel panel;
    System.Drawing.Point location;
    System.Drawing.Size size;
    uint sectorSize;
    int shift;
    int selected;
    string item;
    titleLabel = ControlFactory.CreateLabel(1, 1, 27, 2, "OddGpGeometryTitleLabel", 0);
    explanationLabel = ControlFactory.CreateLabel(1, 3, 37, 4, "OddGpGeometryExplanationLabel", 1);
    offsetLabel = ControlFactory.CreateLabel(1, 8, 7, 2, "OddGpOffsetLabel", 2);
    this.offsetTextBox = ControlFactory.CreateDigitsTextBox(8, 8, 8, 2, 3);
    offsetExplanationLabel = ControlFactory.CreateLabel(17, 8, 15, 2, "OddGpOffsetExplanationLabel", 4);
    sectorNumLabel = ControlFactory.CreateLabel(1, 11, 7, 2, "OddGpSectorNumLabel", 5);
    this.sectorNumTextBox = ControlFactory.CreateDigitsTextBox(8, 11, 8, 2, 6);
    headNumLabel = ControlFactory.CreateLabel(20, 11, 7, 2, "OddGpHeadNumLabel", 7);
    this.headNumTextBox = ControlFactory.CreateDigitsTextBox(27, 11, 8, 2, 8);
    sectorLabel = ControlFactory.CreateLabel(1, 14, 7, 2, "OddGpSectorLabel", 9);
    this.sectorTextBox = ControlFactory.CreateDigitsTextBox(8, 14, 8, 2, 10);
    bytesPerSectorLabel = ControlFactory.CreateLabel(20, 14, 7, 2, "OddGpBytesPerSectorLabel", 11);
    this.bytesPerSectorComboBox = ControlFactory.CreateComboBox(27, 14, 8, 2, 12);
    selected = 2;
    // shift runs from 7 to 15, listing nine sizes from 128 to 32768. 512 is shift 9, so selected
    // becomes 9 - 7 = 2, the index it was initialised to.
    for (shift = 7; shift < 16; shift++)
    {
      sectorSize = 1U << shift;
      item = string.Format("{0}", sectorSize);
      this.bytesPerSectorComboBox.Items.Add(item);
      if (sectorSize == 512)
      {
        selected = shift - 7;
      }
    }
    this.bytesPerSectorComboBox.SelectedIndex = selected;
    this.messageLabel = ControlFactory.CreateLabel(1, 17, 37, 2, "OddGpMessageLabel", 13);
    this.nameLabel = ControlFactory.CreateLabel(1, 20, 37, 2, "OddGpNameLabel", 14);
    panel = new System.Windows.Forms.Panel();
    location = new System.Drawing.Point(ValidatedForm.ScaleX(1), ValidatedForm.ScaleY(1));
    panel.Location = location;
    size = new System.Drawing.Size(ValidatedForm.ScaleX(40), ValidatedForm.ScaleY(25));
    panel.Size = size;
    panel.Controls.Add(titleLabel);
    panel.Controls.Add(explanationLabel);
    panel.Controls.Add(offsetLabel);
    panel.Controls.Add(this.offsetTextBox);
    panel.Controls.Add(offsetExplanationLabel);
    panel.Controls.Add(sectorNumLabel);
    panel.Controls.Add(this.sectorNumTextBox);
    panel.Controls.Add(headNumLabel);
    panel.Controls.Add(this.headNumTextBox);
    panel.Controls.Add(sectorLabel);
    panel.Controls.Add(this.sectorTextBox);
    panel.Controls.Add(bytesPerSectorLabel);
    panel.Controls.Add(this.bytesPerSectorComboBox);
    panel.Controls.Add(this.messageLabel);
    panel.Controls.Add(this.nameLabel);
    this.geometryPanel = panel;
  }
  /// <summary>
  /// The combo index maps straight into driveOptions because items were added in array order.
  /// </summary>
  private void OnPhysicalDriveSelected(System.Object sender, System.EventArgs e)
  {
    this.physicalDriveLabel.Text = this.driveOptions[this.physicalDriveComboBox.SelectedIndex].Label;
  }
  private void OnPartitionSelected(System.Object sender, System.EventArgs e)
  {
    this.partitionLabel.Text = this.partitionOptions[this.partitionComboBox.SelectedIndex].Label;
  }
  /// <summary>
  /// Returns the index of the smallest listed size at or above size. 1000 rounds up to 1024 (shift
  /// 10, index 3), 512 gives 2, 0 gives 0, and anything above 32768 falls back to index 0, which is
  /// 128.
  /// </summary>
  private static int GetSectorSizeIndex(uint size)
  {
    for (int shift = 7;shift < 16;shift++)
    {
      if (size <= 1U << shift)
      {
        return shift - 7;
      }
    }
    return 0;
  }
  /// <summary>
  /// On failure TryParse sets value to 0, and the box gets focus with its text selected so the user
  /// can retype at once; the caller only sees false.
  /// </summary>
  private static bool TryParseLong(System.Windows.Forms.TextBox textBox, ref long value)
  {
    if (long.TryParse(textBox.Text, out value))
    {
      return true;
    }
    else
    {
      textBox.Focus();
      textBox.SelectAll();
      return false;
    }
  }
  /// <summary>
  /// Works like TryParseLong but for uint, so a negative number or one above 4294967295 also fails
  /// and refocuses the box.
  /// </summary>
  private static bool TryParseUInt(System.Windows.Forms.TextBox textBox, ref uint value)
  {
    if (uint.TryParse(textBox.Text, out value))
    {
      return true;
    }
    else
    {
      textBox.Focus();
      textBox.SelectAll();
      return false;
    }
  }
}
}
