/*
 * Shows the kitchen print settings in a fixed-size dialog, with a sort-mode drop-down and four
 * check boxes filled from the settings passed in. Only the OK button's Click handler builds a new
 * PrintSettings from the controls and puts it in Settings. Cancel or closing the window leaves
 * Settings as the object passed in, or a fresh one when null was passed. The caller reads Settings
 * after ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrintService;

/// <summary>
/// The 打印参数设置 dialog. It edits a copy; after OK, Settings holds what was chosen.
/// </summary>
internal class PrintSettingsForm : Form
{
    private readonly ComboBox _sortMode;
    private readonly CheckBox _merge;
    private readonly CheckBox _split;
    private readonly CheckBox _name2;
    private readonly CheckBox _zeroPrice;
    public PrintSettings Settings { get; private set; }

    public PrintSettingsForm(PrintSettings settings)
    {
        Settings = settings ?? new PrintSettings();
        Text = "打印参数设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 230);

        Controls.Add(new Label { Text = "厨房单排序：", Location = new Point(12, 15), AutoSize = true });
        _sortMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 12), Width = 235 };
        // Index + 1 is the stored mode.
        _sortMode.Items.AddRange(new object[] { "1 按点单顺序", "2 按分类排序", "3 按分类分组并打印分类标题" });
        // A stored 2 or 3 selects index 1 or 2. Any other value, such as 0 or 7, shows mode 1 and
        // is saved as 1 if OK is pressed.
        _sortMode.SelectedIndex = Settings.KitchenSortMode == 2 || Settings.KitchenSortMode == 3 ? Settings.KitchenSortMode - 1 : 0;
        Controls.Add(_sortMode);

        _merge = AddCheck("合并相同菜品", Settings.MergeSameKitchenItems, 50);
        _split = AddCheck("按数量拆分打印", Settings.SplitKitchenItemsByQty, 78);
        _name2 = AddCheck("打印第二名称", Settings.PrintName2, 106);
        _zeroPrice = AddCheck("打印零价格菜品", Settings.PrintZeroPriceItems, 134);

        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(178, 185), Width = 80 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(265, 185), Width = 80 };
        // The handler runs before ShowDialog returns, so Settings already holds the new values
        // when the caller sees OK.
        ok.Click += (_, __) => Settings = new PrintSettings
        {
            KitchenSortMode = _sortMode.SelectedIndex + 1,
            MergeSameKitchenItems = _merge.Checked,
            SplitKitchenItemsByQty = _split.Checked,
            PrintName2 = _name2.Checked,
            PrintZeroPriceItems = _zeroPrice.Checked
        };
        Controls.Add(ok);
        Controls.Add(cancel);
        // Enter clicks OK, so it also rebuilds Settings; Escape leaves Settings as it was.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Each box goes at x 12 and the given top; the callers space them 28 pixels apart.
    /// </summary>
    private CheckBox AddCheck(string text, bool value, int top)
    {
        var box = new CheckBox { Text = text, Checked = value, Location = new Point(12, top), AutoSize = true };
        Controls.Add(box);
        return box;
    }
}
