using System.Diagnostics;
using PrintService;
using Xunit;

namespace PrintSystem.Tests;

/// <summary>
/// PrintWorker as the tray program runs it: dbconfig.json beside the executable, the SQL Server
/// stand-in, and a cups-pdf printer queue named Cocina80 (added by run.sh test).
/// </summary>
public class WorkerTests
{
    /// <summary>
    /// Group 1 and both items give the printed fields checked below. The missing-printer test swaps
    /// printGroupId for a printer name.
    /// </summary>
    private const string Task = "{\"printGroupId\":1,\"deskName\":\"5\",\"zonaName\":\"Bar\",\"userName\":\"Ana\",\"orderTime\":\"2026-12-13 12:34:56\",\"items\":["
        + "{\"orderNo\":1,\"productId\":10,\"qty\":2,\"productName\":\"Paella\",\"remark\":\"sin sal\"},"
        + "{\"orderNo\":2,\"productId\":11,\"qty\":1,\"productName\":\"Sangria\"}]}";

    private static void WaitFor(Func<bool> done, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
        // Checks once more after the loop, so a timeout fails with its message.
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void StatusShowsAMissingDbconfigThenTheConnectionAndQueue()
    {
        // Deletes dbconfig.json, so the worker has no connection string.
        StandIn.WriteDbConfig(null);
        using (var worker = new PrintWorker())
        {
            worker.Start();
            WaitFor(() => worker.State.LastError != string.Empty);
            Assert.False(worker.State.DbConnected);
            Assert.Equal("dbconfig 无效", worker.State.LastError);
            // A failed pass sets a retry time in the future.
            Assert.True(worker.State.NextRetryTime > DateTime.Now);
            string text = worker.State.BuildStatusText();
            Assert.Contains("状态：运行中", text);
            Assert.Contains("数据库：未连接", text);
            Assert.Contains("下次重试：", text);
            Assert.Contains("最近错误：dbconfig 无效", text);
        }

        using (var db = new StandIn())
        using (var worker = new PrintWorker())
        {
            db.Sqlite("INSERT INTO Printtask (Data) VALUES ('{}'), ('{}');");
            int seen = 0;
            // Keeps the highest pending count any StateChanged reported, so a count of 2 is not
            // missed if later reports differ.
            worker.StateChanged += (_, s) => seen = Math.Max(seen, s.LastPendingCount);
            worker.Start();
            WaitFor(() => worker.State.DbConnected && seen == 2);
            Assert.Contains("数据库：已连接", worker.State.BuildStatusText());
            Assert.Equal(string.Empty, worker.State.LastError);
        }
    }

    [Fact]
    public void AQueuedTaskIsPrintedOnItsGroupsPrinterAndLeavesTheQueue()
    {
        string pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "PDF");
        var before = Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir).ToList() : new List<string>();
        using var db = new StandIn();
        db.Sqlite("INSERT INTO PrintGroup VALUES (1, 'Cocina'); INSERT INTO PrintGroupPrinter (PrintGroupID, PrinterName) VALUES (1, 'Cocina80');"
            + $"INSERT INTO Printtask (Data) VALUES ('{Task}');");
        using (var worker = new PrintWorker())
        {
            worker.Start();
            WaitFor(() => worker.State.PrintedCount == 1);
            Assert.Equal(string.Empty, worker.State.LastError);
        }
        // Checked after the worker is disposed: the printed task has left the queue.
        Assert.Equal("0", db.Sqlite("SELECT COUNT(1) FROM Printtask;"));

        string pdf = null!;
        // Only a file that was not there before the test counts, and the PDF gets up to 30 seconds
        // to appear.
        WaitFor(() => (pdf = Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir).Except(before).FirstOrDefault()! : null!) != null, 30);
        Thread.Sleep(1000);
        var text = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true })!.StandardOutput.ReadToEnd();
        foreach (var expected in new[] { "Cocina", "Mesa: 5", "Zona: Bar", "Usuario: Ana", "12:34", "2 × Paella", "* sin sal", "1 × Sangria" })
            Assert.Contains(expected, text);
    }

    [Fact]
    public void AMissingPrinterPutsTheBatchBackAndReportsTheError()
    {
        using var db = new StandIn();
        // The task names a printer that has no queue, in place of group 1.
        db.Sqlite($"INSERT INTO Printtask (Data) VALUES ('{Task.Replace("\"printGroupId\":1", "\"printer\":\"NoSuchPrinter\"")}');");
        using (var worker = new PrintWorker())
        {
            worker.Start();
            WaitFor(() => worker.State.LastError != string.Empty);
            Assert.True(worker.State.DbConnected);
            Assert.Contains("NoSuchPrinter", worker.State.LastError);
            // The failed batch waits for the next pass instead of being taken again at once.
            Thread.Sleep(1000);
            // Original row 1 is gone and the requeued copy has ID 2. A second later it is still
            // the only row, so it was not taken again.
            Assert.Equal("2", db.Sqlite("SELECT ID FROM Printtask;"));
        }
        Assert.Contains("Paella", db.Sqlite("SELECT Data FROM Printtask;"));
    }
}
