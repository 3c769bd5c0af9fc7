/*
 * Starts a Windows Forms tray application for a print service and defines the configuration and
 * data shapes it works with. Main takes a named global mutex so that only one instance runs on the
 * machine, runs the tray context until it ends, then releases the mutex. AutoStartHelper writes
 * the quoted executable path to the current user's Run key only when the stored value differs.
 * DbConfig reads the connection string from dbconfig.json and returns an empty string on any
 * failure. The remaining classes are plain records: kitchen tasks, their items and printer
 * targets, which map to camelCase JSON names, plus settings, group and lookup rows.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace PrintService
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced for the whole of
        /// Application.Run and is released after it.
        /// </summary>
        private static System.Threading.Mutex? _mutex;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as the
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The Global\ prefix places the name in the machine-wide namespace, so an instance in
            // another logon session also blocks this one. With initiallyOwned true, this thread
            // owns the mutex when it created it.
            _mutex = new System.Threading.Mutex(true, @"Global\OBSAREN_PrintService_SingleInstance", out createdNew);
            if (!createdNew)
            {
                // A second instance exits silently without creating any UI.
                return;
            }
            ApplicationConfiguration.Initialize();
            // Blocks until the tray context ends the message loop.
            Application.Run(new TrayAppContext());
            try
            {
                // ReleaseMutex must run on the owning thread, which is this Main thread. Errors
                // are ignored so shutdown always completes.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
            catch { }
        }
    }

    /// <summary>
    /// What the .NET 6 Windows Forms generator emits, written out for net48.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // Both calls must precede creation of any window. SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// Registers the executable under the current user's Run key so the service starts at logon.
    /// </summary>
    internal static class AutoStartHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "OBSAREN_PrintService";

        public static void EnsureAutoStart()
        {
            try
            {
                // Quoting keeps a path with spaces from being split when the Run entry is launched
                // at logon.
                string exePath = $"\"{Application.ExecutablePath}\"";
                // CreateSubKey opens the key if it already exists, or creates it, and returns it
                // writable.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // A failure here must never stop start-up, so every error is swallowed.
                    if (!string.Equals(key.GetValue(ValueName) as string, exePath, StringComparison.OrdinalIgnoreCase))
                        key.SetValue(ValueName, exePath);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads the connection string from dbconfig.json beside the executable; a missing, unreadable
    /// or empty file gives an empty string.
    /// </summary>
    internal static class DbConfig
    {
        /// <summary>
        /// BaseDirectory is the executable's folder, not the working directory, so a launch from
        /// the Run key still finds the file.
        /// </summary>
        public static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig.json");

        public static string GetConnectionString()
        {
            try
            {
                // A missing property throws and is caught. A JSON null yields null, which becomes
                // an empty string. A non-string value also throws and is caught.
                using (var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath)))
                    return doc.RootElement.GetProperty("connectionString").GetString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// The kitchen ticket options stored in dbo.Printsetting row 1; the defaults match the table's.
    /// </summary>
    internal class PrintSettings
    {
        public int KitchenSortMode { get; set; } = 1;
        public bool MergeSameKitchenItems { get; set; }
        public bool SplitKitchenItemsByQty { get; set; }
        public bool PrintName2 { get; set; } = true;
        public bool PrintZeroPriceItems { get; set; } = true;
    }

    /// <summary>
    /// One row of the print queue, with its payload held in Data as a string.
    /// </summary>
    internal class PrintTaskRecord
    {
        public long ID { get; set; }
        public string Data { get; set; }
        public DateTime Time { get; set; }
    }

    internal class KitchenTask
    {
        /// <summary>
        /// These two properties have no JSON name attribute, so under default options they only
        /// bind to JSON keys spelled exactly QueueId and QueueTime.
        /// </summary>
        public long QueueId { get; set; }
        public DateTime QueueTime { get; set; }

        [JsonPropertyName("taskType")]
        public string TaskType { get; set; }

        [JsonPropertyName("sourceType")]
        public string SourceType { get; set; }

        [JsonPropertyName("holdId")]
        public int HoldId { get; set; }

        [JsonPropertyName("salesId")]
        public int SalesId { get; set; }

        [JsonPropertyName("printer")]
        public string Printer { get; set; }

        [JsonPropertyName("printGroupId")]
        public int PrintGroupId { get; set; }

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; }

        [JsonPropertyName("paperType")]
        public int PaperType { get; set; }

        [JsonPropertyName("printMode")]
        public int PrintMode { get; set; }

        [JsonPropertyName("userName")]
        public string UserName { get; set; }

        [JsonPropertyName("deskName")]
        public string DeskName { get; set; }

        [JsonPropertyName("zonaName")]
        public string ZonaName { get; set; }

        [JsonPropertyName("orderTime")]
        public string OrderTime { get; set; }

        /// <summary>
        /// Initialised so that JSON without a printers key leaves an empty list. An explicit null
        /// in the JSON still sets it to null.
        /// </summary>
        [JsonPropertyName("printers")]
        public List<PrintTarget> Printers { get; set; } = new List<PrintTarget>();

        [JsonPropertyName("items")]
        public List<KitchenTaskItem> Items { get; set; } = new List<KitchenTaskItem>();
    }

    internal class KitchenTaskItem
    {
        [JsonPropertyName("detailId")]
        public int DetailId { get; set; }

        [JsonPropertyName("orderNo")]
        public int OrderNo { get; set; }

        [JsonPropertyName("productId")]
        public int ProductId { get; set; }

        [JsonPropertyName("qty")]
        public decimal Qty { get; set; }

        [JsonPropertyName("userCode")]
        public string UserCode { get; set; }

        [JsonPropertyName("productName")]
        public string ProductName { get; set; }

        [JsonPropertyName("productName2")]
        public string ProductName2 { get; set; }

        [JsonPropertyName("remark")]
        public string Remark { get; set; }

        [JsonPropertyName("categoryId")]
        public int CategoryId { get; set; }

        [JsonPropertyName("categoryName")]
        public string CategoryName { get; set; }

        /// <summary>
        /// Excluded from JSON, so it is filled in after deserialisation and never written out.
        /// </summary>
        [JsonIgnore]
        public int CategorySortOrder { get; set; }

        /// <summary>
        /// Nullable, so a missing or null price stays distinct from a price of 0.
        /// </summary>
        [JsonPropertyName("unitPrice")]
        public decimal? UnitPrice { get; set; }

        [JsonPropertyName("price")]
        public decimal? Price { get; set; }

        [JsonPropertyName("lineTotal")]
        public decimal? LineTotal { get; set; }

        [JsonIgnore]
        public bool IsCategoryHeader { get; set; }

        [JsonIgnore]
        public string CategoryHeaderText { get; set; }

        /// <summary>
        /// A shallow copy that is fully independent here, because every member is a value type or
        /// an immutable string. Changing Qty on the clone leaves the original unchanged.
        /// </summary>
        public KitchenTaskItem Clone() => (KitchenTaskItem)MemberwiseClone();
    }

    internal class CategoryLookupInfo
    {
        public int DetailId { get; set; }
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int CategorySortOrder { get; set; }
    }

    internal class PrintGroupInfo
    {
        public int PrintGroupID { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// Starts empty rather than null, so callers can add targets or iterate without a null
        /// check.
        /// </summary>
        public List<PrintTarget> Targets { get; set; } = new List<PrintTarget>();
    }

    internal class PrintTarget
    {
        [JsonPropertyName("id")]
        public int ID { get; set; }

        [JsonPropertyName("printerName")]
        public string PrinterName { get; set; }

        /// <summary>
        /// With no initialiser, a JSON target without copies deserialises to 0.
        /// </summary>
        [JsonPropertyName("copies")]
        public int Copies { get; set; }

        [JsonPropertyName("paperType")]
        public int PaperType { get; set; }

        [JsonPropertyName("printMode")]
        public int PrintMode { get; set; }
    }
}
