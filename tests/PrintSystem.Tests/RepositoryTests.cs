using System.Data.SqlClient;
using PrintService;
using Xunit;

namespace PrintSystem.Tests;

/// <summary>
/// PrintTaskRepository's own SQL through the real client and the SQL Server stand-in.
/// </summary>
public class RepositoryTests : IDisposable
{
    private readonly StandIn _db = new StandIn();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void SettingsAreCreatedSavedAndNormalised()
    {
        Assert.True(PrintTaskRepository.CanConnect(_db.ConnStr));
        // Once CanConnect succeeds, settings row 1 exists with sort mode 1, merge and split off,
        // and second names and zero-price items on.
        Assert.Equal("1|1|0|0|1|1", _db.Sqlite("SELECT ID, KitchenSortMode, MergeSameKitchenItems, SplitKitchenItemsByQty, PrintName2, PrintZeroPriceItems FROM Printsetting;"));

        PrintTaskRepository.SavePrintSettings(_db.ConnStr, new PrintSettings { KitchenSortMode = 3, MergeSameKitchenItems = true, SplitKitchenItemsByQty = true, PrintName2 = false, PrintZeroPriceItems = false });
        var saved = PrintTaskRepository.GetPrintSettings(_db.ConnStr);
        Assert.Equal((3, true, true, false, false), (saved.KitchenSortMode, saved.MergeSameKitchenItems, saved.SplitKitchenItemsByQty, saved.PrintName2, saved.PrintZeroPriceItems));

        // The out-of-range sort mode 5 reads back as 1.
        PrintTaskRepository.SavePrintSettings(_db.ConnStr, new PrintSettings { KitchenSortMode = 5 });
        Assert.Equal(1, PrintTaskRepository.GetPrintSettings(_db.ConnStr).KitchenSortMode);
    }

    [Fact]
    public void AnOlderSettingsTableGetsTheNewerColumns()
    {
        // Builds the older table shape, without PrintName2 or PrintZeroPriceItems, and stores sort
        // mode 7 before the repository touches it.
        _db.Sqlite("CREATE TABLE Printsetting (ID INT NOT NULL PRIMARY KEY, KitchenSortMode INT NOT NULL DEFAULT 1, MergeSameKitchenItems BIT NOT NULL DEFAULT 0,"
            + " SplitKitchenItemsByQty BIT NOT NULL DEFAULT 0, CreateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, UpdateTime DATETIME NULL); INSERT INTO Printsetting (ID, KitchenSortMode) VALUES (1, 7);");
        var settings = PrintTaskRepository.GetPrintSettings(_db.ConnStr);
        // Reading still works: mode 7 comes back as 1, and both missing flags come back true.
        Assert.Equal((1, true, true), (settings.KitchenSortMode, settings.PrintName2, settings.PrintZeroPriceItems));
    }

    [Fact]
    public void QueueGivesOldestFirstAndRequeuesAtTheBack()
    {
        Assert.Null(PrintTaskRepository.TakeNextTask(_db.ConnStr));
        PrintTaskRepository.RequeueTask(_db.ConnStr, "first");
        // A 5000-character payload must come back whole.
        PrintTaskRepository.RequeueTask(_db.ConnStr, new string('x', 5000));
        Assert.Equal(2, PrintTaskRepository.GetPendingCount(_db.ConnStr));

        // TakeNextTask returns the oldest row, removes it, and gives it a Time near now.
        var first = PrintTaskRepository.TakeNextTask(_db.ConnStr);
        Assert.Equal("first", first.Data);
        Assert.True(first.ID > 0);
        Assert.True((DateTime.Now - first.Time).Duration() < TimeSpan.FromMinutes(1));
        // Requeueing inserts a new row with a higher ID, so the task lands behind the
        // 5000-character one.
        PrintTaskRepository.RequeueTask(_db.ConnStr, first.Data);

        Assert.Equal(5000, PrintTaskRepository.TakeNextTask(_db.ConnStr).Data.Length);
        var again = PrintTaskRepository.TakeNextTask(_db.ConnStr);
        Assert.Equal("first", again.Data);
        Assert.True(again.ID > first.ID);
        Assert.Equal(0, PrintTaskRepository.GetPendingCount(_db.ConnStr));
    }

    [Fact]
    public void PrintGroupsComeWithTheirTargetsInOrderAndClamped()
    {
        // The printer rows are inserted B then A. Targets come back by row ID as A, B, and group
        // 8's row is left out.
        _db.Sqlite("INSERT INTO PrintGroup VALUES (7, 'Cocina'); INSERT INTO PrintGroupPrinter (ID, PrintGroupID, PrinterName) VALUES (2, 7, 'B'), (1, 7, 'A'), (3, 8, 'other');");
        var group = PrintTaskRepository.GetPrintGroupById(_db.ConnStr, 7);
        Assert.Equal("Cocina", group.GroupName);
        Assert.Equal(new[] { "A", "B" }, group.Targets.Select(t => t.PrinterName));
        Assert.All(group.Targets, t => Assert.Equal((1, 80, 1), (t.Copies, t.PaperType, t.PrintMode)));

        // Copies 0, paper 58 and mode 9 fall back to 1, 80 and 1, while 2, 40 and 2 are kept.
        _db.Sqlite("UPDATE PrintGroupPrinter SET Copies = 0, PaperType = 58, PrintMode = 9 WHERE ID = 1; UPDATE PrintGroupPrinter SET Copies = 2, PaperType = 40, PrintMode = 2 WHERE ID = 2;");
        var byName = PrintTaskRepository.GetPrintGroupByName(_db.ConnStr, "Cocina");
        Assert.Equal(7, byName.PrintGroupID);
        Assert.Equal(new[] { (1, 80, 1), (2, 40, 2) }, byName.Targets.Select(t => (t.Copies, t.PaperType, t.PrintMode)));
        Assert.Null(PrintTaskRepository.GetPrintGroupByName(_db.ConnStr, "none"));
    }

    [Fact]
    public void CategoriesComeFromProductsAndFromHoldOrSaleDetails()
    {
        // Detail 100 exists both in HoldDetail, holding product 11, and in SalesDetail, holding
        // product 10. Hold 51's detail 101 must not appear.
        _db.Sqlite("INSERT INTO Articuloclase VALUES (1, 'Bebidas', 5), (2, 'Platos', 1); INSERT INTO Articulo VALUES (10, 1), (11, 2);"
            + "INSERT INTO HoldDetail VALUES (100, 50, 11), (101, 51, 10); INSERT INTO SalesDetail VALUES (100, 60, 10);");
        var items = new List<KitchenTaskItem> { new KitchenTaskItem { ProductId = 10, DetailId = 100 }, new KitchenTaskItem { ProductId = 11 } };

        var hold = PrintTaskRepository.LoadKitchenItemCategories(_db.ConnStr, "hold", 50, 0, items);
        // Each product gets a row with DetailId 0 from Articulo, and hold detail 100 adds a row
        // for product 11 under Platos. The source is given as hold here and as Sales below.
        Assert.Equal(new[] { "0:10:1:Bebidas:5", "0:11:2:Platos:1", "100:11:2:Platos:1" },
            hold.Select(c => $"{c.DetailId}:{c.ProductId}:{c.CategoryId}:{c.CategoryName}:{c.CategorySortOrder}").OrderBy(x => x));

        var sale = PrintTaskRepository.LoadKitchenItemCategories(_db.ConnStr, "Sales", 0, 60, items);
        Assert.Contains(sale, c => c.DetailId == 100 && c.ProductId == 10 && c.CategoryName == "Bebidas");
    }

    [Fact]
    public void AMissingTableThrowsSqlException()
    {
        _db.Sqlite("DROP TABLE Printtask;");
        Assert.Throws<SqlException>(() => PrintTaskRepository.GetPendingCount(_db.ConnStr));
    }
}
