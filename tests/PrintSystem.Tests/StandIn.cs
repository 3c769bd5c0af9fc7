using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintSystem.Tests;

/// <summary>
/// Starts the SQL Server stand-in (stubs/sqlserver) on a free port with a new SQLite file and
/// schema.sql, and points the programs' dbconfig.json at it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly Process _process;
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"printdb-{Guid.NewGuid():N}.db");
    public string ConnStr { get; }

    public StandIn()
    {
        // Binding port 0 lets the system pick a free port. The listener is then released so the
        // stub can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(Root, "stubs", "sqlserver", "sqlserver_stub.py")}\" --port {port} --db \"{_db}\" --schema \"{Path.Combine(Root, "001_PrintService", "sql", "schema.sql")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Waits for the stub's first line of output before any test connects.
        _process.StandardOutput.ReadLine();
        ConnStr = $"Server=127.0.0.1,{port};Database=PrintDB;User Id=sa;Password=stand-in;Encrypt=false";
        WriteDbConfig(ConnStr);
    }

    public static void WriteDbConfig(string? connStr)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig.json");
        // Null deletes the file, so the programs find no dbconfig.
        if (connStr == null) File.Delete(path);
        else File.WriteAllText(path, "{ \"connectionString\": \"" + connStr + "\" }");
    }

    /// <summary>Runs SQL on the data file directly, as the README's sqlite3 command does.</summary>
    public string Sqlite(string sql)
    {
        // Pipes the SQL to the sqlite3 shell, whose default output separates columns with |, and
        // the tests compare that as text.
        var p = Process.Start(new ProcessStartInfo("sqlite3", $"\"{_db}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        p.StandardInput.Write(sql);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    private static string FindRoot()
    {
        // Climbs up from the test binaries until a directory holds stubs. That directory is the
        // root for the stub and schema paths.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        // An error from killing an exited process is ignored, so the file is still deleted.
        try { _process.Kill(); _process.WaitForExit(); } catch { }
        File.Delete(_db);
    }
}
