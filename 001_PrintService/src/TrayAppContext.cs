using System.Drawing;
using System.Windows.Forms;

namespace PrintService;

/// <summary>
/// Tray application that owns the icon, the menu and the worker. The first three menu items are
/// disabled status lines.
/// </summary>
internal class TrayAppContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _miState;
    private readonly ToolStripMenuItem _miDb;
    private readonly ToolStripMenuItem _miQueue;
    private readonly PrintWorker _worker;
    private readonly System.Windows.Forms.Timer _uiTimer;
    public TrayAppContext()
    {
        AutoStartHelper.EnsureAutoStart();
        _miState = new ToolStripMenuItem("状态：启动中") { Enabled = false };
        _miDb = new ToolStripMenuItem("数据库：检测中") { Enabled = false };
        _miQueue = new ToolStripMenuItem("队列：0 条") { Enabled = false };
        var menu = new ContextMenuStrip();
        // The menu lambdas read _worker only on click, after the constructor has assigned it.
        menu.Items.AddRange(new ToolStripItem[]
        {
            _miState,
            _miDb,
            _miQueue,
            new ToolStripSeparator(),
            new ToolStripMenuItem("打印模板设置", null, (_, __) => OpenTemplateEditor()),
            new ToolStripMenuItem("打印参数设置", null, (_, __) => OpenPrintSettings()),
            new ToolStripMenuItem("重连数据库", null, (_, __) => _worker.ForceReconnect()),
            new ToolStripMenuItem("重启打印服务", null, (_, __) => _worker.Restart()),
            new ToolStripMenuItem("重载打印模板", null, (_, __) => ReloadTemplates()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("退出", null, (_, __) => ExitApplication())
        });
        _notifyIcon = new NotifyIcon
        {
            Text = "OBSAREN PrintService",
            Visible = true,
            ContextMenuStrip = menu,
            Icon = LoadTrayIcon()
        };
        _notifyIcon.DoubleClick += (_, __) => ShowStatus();
        // The handler is attached before Start so the first state change already updates the menu.
        _worker = new PrintWorker();
        _worker.StateChanged += Worker_StateChanged;
        _worker.Start();
        // Refreshes the tooltip every second, in addition to worker events.
        _uiTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _uiTimer.Tick += (_, __) => RefreshTrayText();
        _uiTimer.Start();
    }

    private static Icon LoadTrayIcon()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Resource name is the default namespace plus the file name. When it is missing, the
            // generic application icon is used.
            using var stream = asm.GetManifestResourceStream("PrintService.printer.ico");
            if (stream != null) return new Icon(stream);
        }
        catch { }

        return SystemIcons.Application;
    }

    private void Worker_StateChanged(object? sender, ServiceState e)
    {
        if (_notifyIcon == null) return;
        _miState.Text = $"状态：{(e.IsRunning ? "运行中" : "已停止")}";
        _miDb.Text = $"数据库：{(e.DbConnected ? "已连接" : "未连接")}";
        _miQueue.Text = $"队列：{e.LastPendingCount} 条";
        RefreshTrayText();
    }
    private void RefreshTrayText()
    {
        try
        {
            _notifyIcon.Text = BuildNotifyIconText(_worker.State);
        }
        catch
        {
        }
    }
    private static string BuildNotifyIconText(ServiceState s)
    {
        // NotifyIcon.Text 最多 63 字符
        string brand = "OBSAREN PrintService";
        string db = s.DbConnected ? "数据库已连接" : "等待数据库";
        string queue = $"队列 {s.LastPendingCount} 条";
        // With a connected database and a queue of 12, this is 39 characters.
        string text = $"{brand} - {db} - {queue}";
        return text.Length <= 63 ? text : text.Substring(0, 63);
    }
    private void ShowStatus()
    {
        try
        {
            MessageBox.Show(_worker.State.BuildStatusText(), "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch
        {
        }
    }

    private void OpenTemplateEditor()
    {
        try
        {
            // The editor must sit next to this executable. It runs as a separate process, and this
            // app does not wait for it.
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintTemplateEditor.exe");
            if (!File.Exists(exePath))
            {
                MessageBox.Show($"找不到打印模板编辑器：{exePath}", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开打印模板设置失败：{ex.Message}", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenPrintSettings()
    {
        try
        {
            string connStr = DbConfig.GetConnectionString();
            if (string.IsNullOrWhiteSpace(connStr))
            {
                throw new Exception("dbconfig 无效");
            }

            var settings = PrintTaskRepository.GetPrintSettings(connStr);
            using var form = new PrintSettingsForm(settings);
            // Settings are saved only on OK. TriggerNow then starts the next loop pass within
            // about 200 ms.
            if (form.ShowDialog() == DialogResult.OK)
            {
                PrintTaskRepository.SavePrintSettings(connStr, form.Settings);
                _worker.TriggerNow();
                MessageBox.Show("打印参数已保存。", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开打印参数设置失败：{ex.Message}", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private void ReloadTemplates()
    {
        try
        {
            PrintTemplateCache.Reload();
            MessageBox.Show("打印模板已重载。", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"重载打印模板失败：{ex.Message}", "OBSAREN PrintService", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private void ExitApplication()
    {
        try
        {
            _uiTimer.Stop();
            _worker.Stop();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        catch
        {
        }
        ExitThread();
    }
    /// <summary>
    /// Each dispose has its own try, so one failure does not skip the rest. The worker goes last,
    /// and its Stop can block for up to 3 s.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _uiTimer?.Dispose();
            }
            catch
            {
            }
            try
            {
                _notifyIcon?.Dispose();
            }
            catch
            {
            }
            try
            {
                _worker?.Dispose();
            }
            catch
            {
            }
        }
        base.Dispose(disposing);
    }
}
