/*
 * Checks the processing chain from queued record to printed text: ParseTask turns a record's JSON
 * into a KitchenTask, ResolveTargets picks printers, BuildRows applies the row settings,
 * BuildTickets groups rows into tickets, and TicketLayout places text from a template. The helpers
 * flatten rows and layouts to strings, so a whole outcome can be compared at once. Tests without
 * category or group data pass Nowhere, so every lookup fails.
 */
using PrintService;
using Xunit;

namespace PrintSystem.Tests;

/// <summary>
/// The rules PrintTaskProcessor applies between a queued task and the printed lines.
/// </summary>
public class ProcessorTests
{
    /// <summary>
    /// Loopback port 1 with a one-second timeout, so category lookups fail fast and rows keep only
    /// what the task JSON carries.
    /// </summary>
    private const string Nowhere = "Server=127.0.0.1,1;Database=PrintDB;User Id=sa;Password=x;Connect Timeout=1";

    /// <summary>
    /// Record ID 9 becomes QueueId. The extra text is spliced in raw after deskName, so it must
    /// start with a comma, and the tests repeat groupName there to set it to null.
    /// </summary>
    private static KitchenTask Task(string items, string extra = "") =>
        PrintTaskProcessor.ParseTask(new PrintTaskRecord { ID = 9, Data = "{\"groupName\":\"Cocina\",\"deskName\":\"5\"" + extra + ",\"items\":[" + items + "]}" });

    /// <summary>
    /// A header prints as [text]. An item prints as its name, then /remark if it has one, then x
    /// and a 0.## quantity, so 2.5 stays 2.5 and 3.0 prints as 3.
    /// </summary>
    private static string Rows(List<KitchenTaskItem> rows) =>
        string.Join(",", rows.Select(r => r.IsCategoryHeader ? $"[{r.CategoryHeaderText}]" : $"{r.ProductName}{(string.IsNullOrEmpty(r.Remark) ? "" : "/" + r.Remark)}x{r.Qty:0.##}"));

    /// <summary>The ticket's text, a line for each row of runs.</summary>
    private static List<string> Lines(ServiceTemplateSource source, KitchenTask task, PrintTaskProcessor.Ticket ticket, PrintSettings settings)
    {
        using var layout = PrintTaskProcessor.TicketLayout.Create(source(), task, ticket, settings);
        // Runs that share a Y form one printed line, joined left to right by X, and the lines go
        // top to bottom.
        return layout.Runs.GroupBy(r => r.Y).OrderBy(g => g.Key).Select(g => string.Concat(g.OrderBy(r => r.X).Select(r => r.Text))).ToList();
    }

    /// <summary>
    /// Lets a factory such as CreateDefault80 be passed as a method group, or a loaded template be
    /// passed through a lambda.
    /// </summary>
    private delegate KitchenPrintTemplate ServiceTemplateSource();

    [Fact]
    public void RecordsThatAreNotTasksAreSkippedAndTargetsComeFromTaskGroupOrPrinter()
    {
        // An empty Data and one that is not JSON both give null rather than a task.
        Assert.Null(PrintTaskProcessor.ParseTask(new PrintTaskRecord { Data = "" }));
        Assert.Null(PrintTaskProcessor.ParseTask(new PrintTaskRecord { Data = "not json" }));
        Assert.Equal(9, Task("").QueueId);

        using var db = new StandIn();
        db.Sqlite("INSERT INTO PrintGroup VALUES (3, 'Barra'); INSERT INTO PrintGroupPrinter (PrintGroupID, PrinterName) VALUES (3, 'B1');");
        // The task's own printers list wins over printGroupId 3. The task-level paperType 40
        // applies and copies default to 1.
        var own = PrintTaskProcessor.ResolveTargets(db.ConnStr, Task("", ",\"printGroupId\":3,\"paperType\":40,\"printers\":[{\"printerName\":\"P\",\"printMode\":2}]"));
        Assert.Equal(("P", 40, 2, 1), (own[0].PrinterName, own[0].PaperType, own[0].PrintMode, own[0].Copies));

        // With groupName null, printGroupId 3 decides. Its printer B1 replaces the task's X, and
        // the group's name Barra is written back onto the task.
        var byId = Task("", ",\"groupName\":null,\"printGroupId\":3,\"printer\":\"X\"");
        Assert.Equal("B1", PrintTaskProcessor.ResolveTargets(db.ConnStr, byId).Single().PrinterName);
        Assert.Equal("Barra", byId.GroupName);
        // The helper's group name Cocina matches no PrintGroup row and no printer is given, so
        // there are no targets.
        Assert.Empty(PrintTaskProcessor.ResolveTargets(db.ConnStr, Task("")));
        // A lone printer gets paper 80 by default, and printMode 7 falls back to 1.
        var single = PrintTaskProcessor.ResolveTargets(db.ConnStr, Task("", ",\"printer\":\"X\",\"printMode\":7"));
        Assert.Equal(("X", 80, 1), (single[0].PrinterName, single[0].PaperType, single[0].PrintMode));
    }

    [Fact]
    public void SortModesOrderByCategoryFromDetailsOverProductsWithHeaders()
    {
        using var db = new StandIn();
        db.Sqlite("INSERT INTO Articuloclase VALUES (1, 'Bebidas', 5), (2, 'Platos', 1); INSERT INTO Articulo VALUES (10, 1), (11, 2);"
            + "INSERT INTO HoldDetail VALUES (100, 50, 11);");
        // Paella's productId 10 maps to Bebidas, but hold 50's detail 100 holds product 11, so
        // Paella is filed under Platos. Pan's product has no Articulo row, so its category Otros
        // comes only from the JSON.
        const string items = "{\"orderNo\":3,\"productId\":10,\"qty\":1,\"productName\":\"Agua\"},"
            + "{\"orderNo\":1,\"productId\":10,\"detailId\":100,\"qty\":1,\"productName\":\"Paella\"},"
            + "{\"orderNo\":2,\"productId\":11,\"qty\":1,\"productName\":\"Tortilla\"},"
            + "{\"orderNo\":2,\"productId\":12,\"qty\":1,\"productName\":\"Pan\",\"categoryId\":9,\"categoryName\":\"Otros\"}";
        string Sorted(int mode, string connStr) => Rows(PrintTaskProcessor.BuildRows(connStr, Task(items, ",\"holdId\":50"), new PrintSettings { KitchenSortMode = mode }));

        // Mode 1 keeps order-number order 1, 2, 2, 3. Mode 2 puts Otros first, then Platos, then
        // Bebidas with its sort order of 5.
        Assert.Equal("Paellax1,Tortillax1,Panx1,Aguax1", Sorted(1, db.ConnStr));
        Assert.Equal("Panx1,Paellax1,Tortillax1,Aguax1", Sorted(2, db.ConnStr));
        // Mode 3 is mode 2 with a header row before each category.
        Assert.Equal("[Otros],Panx1,[Platos],Paellax1,Tortillax1,[Bebidas],Aguax1", Sorted(3, db.ConnStr));
        // A failed lookup keeps the categories the task carries.
        Assert.Equal("Paellax1,Tortillax1,Aguax1,Panx1", Sorted(2, Nowhere));
    }

    [Fact]
    public void MergeAddsLikeItemsAndSplitGivesARowPerUnit()
    {
        const string items = "{\"orderNo\":1,\"productId\":1,\"qty\":1,\"productName\":\"Paella\",\"lineTotal\":10},"
            + "{\"orderNo\":2,\"productId\":2,\"qty\":2.5,\"productName\":\"Agua\"},"
            + "{\"orderNo\":3,\"productId\":1,\"qty\":1,\"productName\":\"Paella\",\"remark\":\"sin sal\"},"
            + "{\"orderNo\":4,\"productId\":1,\"qty\":2,\"productName\":\"Paella\",\"lineTotal\":20}";
        var merged = PrintTaskProcessor.BuildRows(Nowhere, Task(items), new PrintSettings { MergeSameKitchenItems = true });
        // The two Paella rows without a remark merge into the first one's place: 1 + 2 = 3, with
        // line totals 10 + 20 = 30. The remarked Paella stays apart.
        Assert.Equal("Paellax3,Aguax2.5,Paella/sin salx1", Rows(merged));
        Assert.Equal(30m, merged[0].LineTotal);

        // Splitting gives a row per whole unit plus the remainder, so Agua 2.5 becomes 1, 1, 0.5.
        // When both settings are on, merging runs first.
        Assert.Equal("Paellax1,Aguax1,Aguax1,Aguax0.5,Paella/sin salx1,Paellax1,Paellax1",
            Rows(PrintTaskProcessor.BuildRows(Nowhere, Task(items), new PrintSettings { SplitKitchenItemsByQty = true })));
        Assert.Equal("Paellax1,Paellax1,Paellax1,Aguax1,Aguax1,Aguax0.5,Paella/sin salx1",
            Rows(PrintTaskProcessor.BuildRows(Nowhere, Task(items), new PrintSettings { MergeSameKitchenItems = true, SplitKitchenItemsByQty = true })));
    }

    [Fact]
    public void ZeroPricedItemsAndSecondNamesFollowTheSettings()
    {
        var task = Task("{\"orderNo\":1,\"qty\":1,\"productName\":\"Pan\",\"price\":0,\"unitPrice\":2},"
            + "{\"orderNo\":2,\"qty\":1,\"productName\":\"Agua\",\"unitPrice\":0},"
            + "{\"orderNo\":3,\"qty\":1,\"productName\":\"Vino\",\"lineTotal\":0},"
            + "{\"orderNo\":4,\"qty\":1,\"productName\":\"Sopa\",\"productName2\":\"Soup\",\"price\":3,\"unitPrice\":0},"
            + "{\"orderNo\":5,\"qty\":1,\"productName\":\"Cafe\"}");
        var settings = new PrintSettings { PrintZeroPriceItems = false, PrintName2 = false };
        var rows = PrintTaskProcessor.BuildRows(Nowhere, task, settings);
        // Hiding zero prices drops Pan, Agua and Vino. A price of 0 counts even though unitPrice
        // is 2, and Sopa's price 3 outweighs its unitPrice 0. Cafe has no price field and is kept.
        Assert.Equal("Sopax1,Cafex1", Rows(rows));
        Assert.Equal(5, PrintTaskProcessor.BuildRows(Nowhere, task, new PrintSettings()).Count);

        var ticket = PrintTaskProcessor.BuildTickets(rows, 1).Single();
        // PrintName2 false keeps Sopa's second name Soup off the default 80 template.
        Assert.DoesNotContain("Soup", Lines(KitchenPrintTemplate.CreateDefault80, task, ticket, settings));
        Assert.Contains("Soup", Lines(KitchenPrintTemplate.CreateDefault80, task, ticket, new PrintSettings()));
    }

    [Fact]
    public void PrintModeTwoGivesATicketForEachItemWithItsPosition()
    {
        var task = Task("{\"orderNo\":1,\"qty\":1,\"productName\":\"Pan\"},{\"orderNo\":2,\"qty\":2,\"productName\":\"Sopa\"},{\"orderNo\":3,\"qty\":1,\"productName\":\"Cafe\"}",
            ",\"orderTime\":\"2026-12-13 12:34:56\"");
        var rows = PrintTaskProcessor.BuildRows(Nowhere, task, new PrintSettings());
        rows.Insert(0, new KitchenTaskItem { IsCategoryHeader = true, CategoryHeaderText = "Platos" });

        // Mode 2 gives a ticket for each item and skips the header row. Each ticket is numbered
        // Idx of ItemTotal 3.
        var tickets = PrintTaskProcessor.BuildTickets(rows, 2);
        Assert.Equal(new[] { "1/3 Pan", "2/3 Sopa", "3/3 Cafe" }, tickets.Select(t => $"{t.Idx}/{t.ItemTotal} {t.Rows.Single().ProductName}"));
        var lines = Lines(KitchenPrintTemplate.CreateDefault40, task, tickets[1], new PrintSettings());
        Assert.Equal("Cocina [2/3]", lines[0]);
        Assert.Equal(new[] { "Cocina [2/3]", "Mesa:5  12:34", "2× Sopa" }, lines);

        // Mode 1 puts all four rows on one ticket and prints the header, but ItemTotal still
        // counts only the three items.
        var one = PrintTaskProcessor.BuildTickets(rows, 1).Single();
        Assert.Equal((1, 3, 4), (one.Idx, one.ItemTotal, one.Rows.Count));
        Assert.Contains("Platos", Lines(KitchenPrintTemplate.CreateDefault40, task, one, new PrintSettings()));
    }

    [Fact]
    public void ElementsPrintTheirFieldsLeaveEmptyOnesOutAndWrap()
    {
        string file = Path.GetTempFileName();
        // The task has no zonaName, so the first zona element is skipped while its skipIfEmpty
        // false copy prints Z[]. desk_name is hidden, and remark prints only when present.
        File.WriteAllText(file, "{ \"width\": 40, \"general\": ["
            + "{ \"value\": \"zona_name\", \"format\": \"Zona: %s\\n\" },"
            + "{ \"value\": \"zona_name\", \"skipIfEmpty\": false, \"format\": \"Z[%s]\\n\" },"
            + "{ \"value\": \"desk_name\", \"visible\": false, \"format\": \"hidden %s\\n\" },"
            + "{ \"value\": \"order_time_short\", \"format\": \"%s \" }, { \"value\": \"hold_id\", \"format\": \"#%d\\n\" },"
            + "{ \"format\": \"==\\n\" },"
            + "{ \"arrayname\": \"items\", \"value\": [ { \"value\": \"qty\", \"format\": \"%g x \" }, { \"value\": \"product_name\", \"size\": 14, \"format\": \"%s\\n\" },"
            + "{ \"value\": \"remark\", \"format\": \"* %s\\n\" } ] } ] }");
        // The template is loaded into memory here, so rewriting and deleting the file below leaves
        // it unchanged.
        var template = KitchenPrintTemplate.LoadFromFile(file, 40);
        // A width that is not a number keeps the paper width and the file's own elements.
        File.WriteAllText(file, "{ \"width\": \"wide\", \"general\": [ { \"format\": \"==\\n\" } ] }");
        var quoted = KitchenPrintTemplate.LoadFromFile(file, 40);
        Assert.Equal((40, "==\n"), (quoted.Width, quoted.General.Single().Format));
        File.Delete(file);
        var task = Task("{\"qty\":0.5,\"productName\":\"Gazpacho andaluz con picatostes\"}", ",\"orderTime\":\"ayer\",\"holdId\":77");
        var ticket = PrintTaskProcessor.BuildTickets(PrintTaskProcessor.BuildRows(Nowhere, task, new PrintSettings()), 1).Single();

        var lines = Lines(() => template, task, ticket, new PrintSettings());
        // The order time ayer is not a date and prints unchanged as the short time.
        Assert.Equal(new[] { "Z[]", "ayer #77", "==" }, lines.Take(3));
        Assert.StartsWith("0.5 x Gazpacho", lines[3]);
        Assert.True(lines.Count > 4, "the long name wraps");
        // The 14-wide product_name field wraps only at spaces, so joining the item lines with
        // spaces rebuilds the whole name.
        Assert.Equal("0.5 x Gazpacho andaluz con picatostes", string.Join(" ", lines.Skip(3)));
    }
}
