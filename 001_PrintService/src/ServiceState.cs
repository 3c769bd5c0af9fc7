namespace PrintService;

/// <summary>
/// Mutable status shared by reference with StateChanged handlers and written by the worker loop.
/// </summary>
internal class ServiceState
{
    public bool IsRunning { get; set; }
    public bool DbConnected { get; set; }
    public DateTime LastCheckTime { get; set; }
    public DateTime LastPrintTime { get; set; }
    public int LastPendingCount { get; set; }
    public int PrintedCount { get; set; }
    public DateTime NextRetryTime { get; set; }
    public string LastError { get; set; } = string.Empty;
    /// <summary>
    /// The retry time shows only while disconnected and after a retry has been scheduled.
    /// </summary>
    public string BuildStatusText()
    {
        return $"OBSAREN PrintService\r\n状态：{(IsRunning ? "运行中" : "已停止")}\r\n数据库：{(DbConnected ? "已连接" : "未连接")}\r\n队列：{LastPendingCount} 条\r\n已打印：{PrintedCount} 条\r\n最后检查：{FormatTime(LastCheckTime)}\r\n最后打印：{FormatTime(LastPrintTime)}{(!DbConnected && NextRetryTime > DateTime.MinValue ? $"\r\n下次重试：{NextRetryTime:yyyy-MM-dd HH:mm:ss}" : "")}{(!string.IsNullOrWhiteSpace(LastError) ? $"\r\n最近错误：{LastError}" : "")}";
    }
    private static string FormatTime(DateTime dt)
    {
        // An unset time (DateTime.MinValue) shows as "-".
        return dt > DateTime.MinValue ? dt.ToString("yyyy-MM-dd HH:mm:ss") : "-";
    }
}
