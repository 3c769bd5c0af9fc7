/*
 * A static data-access layer over SQL Server in which every public method opens its own connection
 * from the passed string and disposes it before returning, so calls share no connection or
 * transaction. Print tasks leave a queue table one at a time as the lowest-ID row is deleted and
 * returned, and can go back in by inserting their payload again. Settings and print-group reads
 * first run idempotent schema scripts on the same connection, so the query that follows finds
 * every column it names. Kitchen category lookups build numbered IN-list parameters through two
 * helpers and merge product-based and detail-based rows into one list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PrintService
{
    internal static class PrintTaskRepository
    {
        /// <summary>
        /// Returns true only when opening the connection, running the settings-table script and a
        /// trivial query all succeed; a failure surfaces as an exception, never as false, so
        /// callers must catch. As a side effect it creates or patches dbo.Printsetting.
        /// </summary>
        public static bool CanConnect(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintSettingTable(conn);
                using (var cmd = new SqlCommand("SELECT 1", conn))
                {
                    cmd.ExecuteScalar();
                    return true;
                }
            }
        }

        /// <summary>
        /// Counts every row currently in the queue table; the null and DBNull check maps an absent
        /// scalar to 0.
        /// </summary>
        public static int GetPendingCount(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new SqlCommand("SELECT COUNT(1) FROM Printtask", conn))
                {
                    object val = cmd.ExecuteScalar();
                    return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
                }
            }
        }

        /// <summary>
        /// Removes and returns the lowest-ID queued task in one statement, or null when the queue
        /// is empty or every row is locked by another reader. UPDLOCK with READPAST makes
        /// concurrent callers skip a row already claimed instead of blocking on it, so two callers
        /// do not take the same row, and ROWLOCK keeps the lock to that row. Once committed the row
        /// is gone from the table, so a caller that fails to print must call RequeueTask to keep
        /// the work.
        /// </summary>
        public static PrintTaskRecord TakeNextTask(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        const string sql = @"
;WITH cte AS (
    SELECT TOP (1) ID, Data, [Time]
    FROM dbo.Printtask WITH (UPDLOCK, READPAST, ROWLOCK)
    ORDER BY ID ASC
)
DELETE FROM cte
OUTPUT deleted.ID, deleted.Data, deleted.[Time];";

                        using (var cmd = new SqlCommand(sql, conn, tx))
                        using (var rd = cmd.ExecuteReader())
                        {
                            // Stays null when the DELETE output has no row, which is how an empty
                            // queue reaches the caller.
                            PrintTaskRecord rec = null;
                            if (rd.Read())
                            {
                                rec = new PrintTaskRecord
                                {
                                    ID = rd["ID"] == DBNull.Value ? 0 : Convert.ToInt64(rd["ID"]),
                                    Data = rd["Data"] == DBNull.Value ? string.Empty : Convert.ToString(rd["Data"]),
                                    Time = rd["Time"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(rd["Time"])
                                };
                            }
                            // The reader is closed before Commit because the transaction cannot
                            // commit while a reader is still open on the same connection.
                            rd.Close();
                            tx.Commit();
                            return rec;
                        }
                    }
                    catch
                    {
                        // Rollback can itself throw, for example when the connection is broken;
                        // swallowing that lets the rethrow carry the original exception.
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Puts a payload back on the queue as a new row with only Data set; the original ID and
        /// Time are not kept, so the row is taken in the order of the ID the table assigns to it. A
        /// null payload is stored as an empty string.
        /// </summary>
        public static void RequeueTask(string connStr, string data)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new SqlCommand("INSERT INTO dbo.Printtask (Data) VALUES (@Data)", conn))
                {
                    cmd.Parameters.AddWithValue("@Data", data ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs up to two queries on one connection and appends both result sets to one list: a
        /// lookup by product ID whose rows carry DetailId 0, and a lookup by detail ID against the
        /// sales or hold detail table. For example, items with (ProductId 5, DetailId 0) and
        /// (ProductId 5, DetailId 12) give productIds [5] and detailIds [12], so the result can
        /// hold one row of each kind for product 5.
        /// </summary>
        public static List<CategoryLookupInfo> LoadKitchenItemCategories(string connStr, string sourceType, int holdId, int salesId, List<KitchenTaskItem> items)
        {
            var result = new List<CategoryLookupInfo>();
            // Null or empty input returns an empty list without opening a connection.
            if (items == null || items.Count == 0) return result;

            // IDs of zero or below and null items are dropped, and Distinct keeps each ID to a
            // single parameter.
            var productIds = items.Where(x => x != null && x.ProductId > 0).Select(x => x.ProductId).Distinct().ToList();
            var detailIds = items.Where(x => x != null && x.DetailId > 0).Select(x => x.DetailId).Distinct().ToList();
            // When no positive ID of either kind remains, no connection is opened.
            if (productIds.Count == 0 && detailIds.Count == 0) return result;

            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                if (productIds.Count > 0)
                {
                    // For three product IDs this yields "@p0,@p1,@p2", which AddIntListParameters
                    // then binds with the same prefix and indexes.
                    var pSql = BuildInParameters("@p", productIds.Count);
                    // The constant 0 in DetailId marks rows from this product lookup. The LEFT
                    // JOIN keeps products that have no category, reported as category 0 with an
                    // empty name; product IDs missing from dbo.Articulo give no row at all.
                    var sql = @"
SELECT 0 AS DetailId,
       a.ProductID,
       ISNULL(c.ClaseID, 0) AS CategoryID,
       ISNULL(c.ClaseName, N'') AS CategoryName,
       ISNULL(c.Orden, 0) AS CategorySortOrder
FROM dbo.Articulo a WITH (NOLOCK)
LEFT JOIN dbo.Articuloclase c WITH (NOLOCK) ON a.CategoryID = c.ClaseID
WHERE a.ProductID IN (" + pSql + ")";
                    // The two-second timeout makes a slow lookup throw a SqlException instead of
                    // waiting the default timeout.
                    using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 2 })
                    {
                        AddIntListParameters(cmd, "@p", productIds);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read()) result.Add(ReadCategoryLookup(rd));
                        }
                    }
                }

                if (detailIds.Count > 0)
                {
                    // The sales tables are chosen when sourceType contains "sales" in any letter
                    // case, or whenever salesId is positive. For example, sourceType "Hold" with
                    // salesId 7 still reads dbo.SalesDetail, while a null sourceType with salesId
                    // 0 reads dbo.HoldDetail.
                    bool sales = (sourceType ?? string.Empty).Trim().ToLowerInvariant().Contains("sales") || salesId > 0;
                    var detailTable = sales ? "dbo.SalesDetail" : "dbo.HoldDetail";
                    var idColumn = sales ? "DetailID" : "HoldDetailID";
                    // The document filter is added only when the ID for the chosen table is
                    // positive. For example, sourceType "Sales" with salesId 0 has no filter, so
                    // detail IDs are matched across all sales documents.
                    var docFilter = sales && salesId > 0 ? " AND d.SalesID=@DocID" : (!sales && holdId > 0 ? " AND d.HoldID=@DocID" : string.Empty);
                    var dSql = BuildInParameters("@d", detailIds.Count);
                    // Table and column names are spliced in only from the fixed literals chosen
                    // above; every caller-supplied value still travels as a parameter.
                    var sql = $@"
SELECT d.{idColumn} AS DetailId,
       a.ProductID,
       ISNULL(c.ClaseID, 0) AS CategoryID,
       ISNULL(c.ClaseName, N'') AS CategoryName,
       ISNULL(c.Orden, 0) AS CategorySortOrder
FROM {detailTable} d WITH (NOLOCK)
LEFT JOIN dbo.Articulo a WITH (NOLOCK) ON d.ProductID = a.ProductID
LEFT JOIN dbo.Articuloclase c WITH (NOLOCK) ON a.CategoryID = c.ClaseID
WHERE d.{idColumn} IN ({dSql}){docFilter}";
                    using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 2 })
                    {
                        AddIntListParameters(cmd, "@d", detailIds);
                        // @DocID is bound only when the filter text references it, and its value
                        // comes from the same sales/hold choice that picked the table.
                        if (!string.IsNullOrWhiteSpace(docFilter)) cmd.Parameters.AddWithValue("@DocID", sales ? salesId : holdId);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read()) result.Add(ReadCategoryLookup(rd));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps one row from either query; both queries must therefore alias their columns exactly
        /// as read here. A NULL ProductID, as the detail query gives when the article join finds
        /// nothing, becomes 0.
        /// </summary>
        private static CategoryLookupInfo ReadCategoryLookup(IDataRecord rd)
        {
            return new CategoryLookupInfo
            {
                DetailId = rd["DetailId"] == DBNull.Value ? 0 : Convert.ToInt32(rd["DetailId"]),
                ProductId = rd["ProductID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["ProductID"]),
                CategoryId = rd["CategoryID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CategoryID"]),
                CategoryName = rd["CategoryName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["CategoryName"]),
                CategorySortOrder = rd["CategorySortOrder"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CategorySortOrder"])
            };
        }

        /// <summary>
        /// Produces only the placeholder list; the caller must bind the same count of values with
        /// the same prefix. A count of 0 yields an empty string, which the callers avoid by
        /// checking the count first.
        /// </summary>
        private static string BuildInParameters(string prefix, int count)
        {
            var names = new List<string>();
            for (int i = 0; i < count; i++) names.Add($"{prefix}{i}");
            return string.Join(",", names);
        }

        private static void AddIntListParameters(SqlCommand cmd, string prefix, List<int> values)
        {
            for (int i = 0; i < values.Count; i++) cmd.Parameters.AddWithValue($"{prefix}{i}", values[i]);
        }

        /// <summary>
        /// Reads the single settings row, ID 1, after the ensure script has seeded it. A NULL or
        /// unconvertible column falls back per field to sort mode 1, merge off, split off, second
        /// name on and zero-price items on, matching the table's defaults; a missing row gives a
        /// default-constructed PrintSettings.
        /// </summary>
        public static PrintSettings GetPrintSettings(string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintSettingTable(conn);
                const string sql = @"
SELECT TOP 1 KitchenSortMode, MergeSameKitchenItems, SplitKitchenItemsByQty, PrintName2, PrintZeroPriceItems
FROM dbo.Printsetting
WHERE ID=1";
                using (var cmd = new SqlCommand(sql, conn))
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return new PrintSettings();
                    return new PrintSettings
                    {
                        KitchenSortMode = ToInt(rd["KitchenSortMode"], 1),
                        MergeSameKitchenItems = ToBool(rd["MergeSameKitchenItems"], false),
                        SplitKitchenItemsByQty = ToBool(rd["SplitKitchenItemsByQty"], false),
                        PrintName2 = ToBool(rd["PrintName2"], true),
                        PrintZeroPriceItems = ToBool(rd["PrintZeroPriceItems"], true)
                    };
                }
            }
        }

        /// <summary>
        /// A null argument is saved as a default-constructed PrintSettings. The UPDATE affects only
        /// row ID 1, which the ensure script seeds immediately before, so the statement always has
        /// a row to change.
        /// </summary>
        public static void SavePrintSettings(string connStr, PrintSettings settings)
        {
            if (settings == null) settings = new PrintSettings();
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintSettingTable(conn);
                const string sql = @"
UPDATE dbo.Printsetting
   SET KitchenSortMode=@KitchenSortMode,
       MergeSameKitchenItems=@MergeSameKitchenItems,
       SplitKitchenItemsByQty=@SplitKitchenItemsByQty,
       PrintName2=@PrintName2,
       PrintZeroPriceItems=@PrintZeroPriceItems,
       UpdateTime=GETDATE()
 WHERE ID=1;";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // Applies the same 1–3 rule the ensure script enforces in SQL, for example 5
                    // is stored as 1 and 3 stays 3.
                    cmd.Parameters.AddWithValue("@KitchenSortMode", NormalizeKitchenSortMode(settings.KitchenSortMode));
                    cmd.Parameters.AddWithValue("@MergeSameKitchenItems", settings.MergeSameKitchenItems);
                    cmd.Parameters.AddWithValue("@SplitKitchenItemsByQty", settings.SplitKitchenItemsByQty);
                    cmd.Parameters.AddWithValue("@PrintName2", settings.PrintName2);
                    cmd.Parameters.AddWithValue("@PrintZeroPriceItems", settings.PrintZeroPriceItems);
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Returns null when no group has this ID; the column script runs first so the printer
        /// query can select Copies, PaperType and PrintMode.
        /// </summary>
        public static PrintGroupInfo GetPrintGroupById(string connStr, int printGroupId)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintGroupPrinterColumns(conn);
                // A null name with a value ID makes LoadGroup filter by PrintGroupID.
                return LoadGroup(conn, printGroupId, null);
            }
        }

        public static PrintGroupInfo GetPrintGroupByName(string connStr, string groupName)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                EnsurePrintGroupPrinterColumns(conn);
                // A null ID makes LoadGroup filter by GroupName, with a null name matched as an
                // empty string.
                return LoadGroup(conn, null, groupName);
            }
        }


        /// <summary>
        /// Runs on every call and is idempotent: creates the table, adds any missing column, seeds
        /// row ID 1, then resets out-of-range sort modes to 1. The second set of constraint names
        /// avoids clashing with those from CREATE TABLE. The seed and the reset go through EXEC so
        /// that they compile after the columns are added.
        /// </summary>
        private static void EnsurePrintSettingTable(SqlConnection conn)
        {
            const string sql = @"
IF OBJECT_ID(N'dbo.Printsetting', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Printsetting
    (
        ID INT NOT NULL CONSTRAINT PK_Printsetting PRIMARY KEY,
        KitchenSortMode INT NOT NULL CONSTRAINT DF_Printsetting_KitchenSortMode DEFAULT(1),
        MergeSameKitchenItems BIT NOT NULL CONSTRAINT DF_Printsetting_MergeSameKitchenItems DEFAULT(0),
        SplitKitchenItemsByQty BIT NOT NULL CONSTRAINT DF_Printsetting_SplitKitchenItemsByQty DEFAULT(0),
        PrintName2 BIT NOT NULL CONSTRAINT DF_Printsetting_PrintName2 DEFAULT(1),
        PrintZeroPriceItems BIT NOT NULL CONSTRAINT DF_Printsetting_PrintZeroPriceItems DEFAULT(1),
        CreateTime DATETIME NOT NULL CONSTRAINT DF_Printsetting_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NULL
    );
END;

IF COL_LENGTH('dbo.Printsetting', 'KitchenSortMode') IS NULL
    ALTER TABLE dbo.Printsetting ADD KitchenSortMode INT NOT NULL CONSTRAINT DF_Printsetting_KitchenSortMode2 DEFAULT(1);
IF COL_LENGTH('dbo.Printsetting', 'MergeSameKitchenItems') IS NULL
    ALTER TABLE dbo.Printsetting ADD MergeSameKitchenItems BIT NOT NULL CONSTRAINT DF_Printsetting_MergeSameKitchenItems2 DEFAULT(0);
IF COL_LENGTH('dbo.Printsetting', 'SplitKitchenItemsByQty') IS NULL
    ALTER TABLE dbo.Printsetting ADD SplitKitchenItemsByQty BIT NOT NULL CONSTRAINT DF_Printsetting_SplitKitchenItemsByQty2 DEFAULT(0);
IF COL_LENGTH('dbo.Printsetting', 'PrintName2') IS NULL
    ALTER TABLE dbo.Printsetting ADD PrintName2 BIT NOT NULL CONSTRAINT DF_Printsetting_PrintName2_2 DEFAULT(1);
IF COL_LENGTH('dbo.Printsetting', 'PrintZeroPriceItems') IS NULL
    ALTER TABLE dbo.Printsetting ADD PrintZeroPriceItems BIT NOT NULL CONSTRAINT DF_Printsetting_PrintZeroPriceItems2 DEFAULT(1);
IF COL_LENGTH('dbo.Printsetting', 'CreateTime') IS NULL
    ALTER TABLE dbo.Printsetting ADD CreateTime DATETIME NOT NULL CONSTRAINT DF_Printsetting_CreateTime2 DEFAULT(GETDATE());
IF COL_LENGTH('dbo.Printsetting', 'UpdateTime') IS NULL
    ALTER TABLE dbo.Printsetting ADD UpdateTime DATETIME NULL;

IF NOT EXISTS (SELECT 1 FROM dbo.Printsetting WHERE ID=1)
BEGIN
    EXEC(N'INSERT INTO dbo.Printsetting (ID, KitchenSortMode, MergeSameKitchenItems, SplitKitchenItemsByQty, PrintName2, PrintZeroPriceItems)
    VALUES (1, 1, 0, 0, 1, 1)');
END;

EXEC(N'UPDATE dbo.Printsetting
   SET KitchenSortMode = CASE WHEN ISNULL(KitchenSortMode,0) IN (1,2,3) THEN KitchenSortMode ELSE 1 END');";
            // Runs on the caller's already open connection with no transaction, so any schema
            // error propagates out of the public method that called it.
            using (var cmd = new SqlCommand(sql, conn)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Any value other than 2 or 3 becomes 1, for example 0, -4 or 7.
        /// </summary>
        private static int NormalizeKitchenSortMode(int mode)
        {
            return mode == 2 || mode == 3 ? mode : 1;
        }

        /// <summary>
        /// Falls back to the default for null, DBNull or a value Convert.ToInt32 rejects, such as
        /// "abc".
        /// </summary>
        private static int ToInt(object value, int defaultValue)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            try { return Convert.ToInt32(value); } catch { return defaultValue; }
        }

        /// <summary>
        /// Same fallback rule as ToInt; a BIT column arrives as a bool, and a numeric value
        /// converts to true when it is non-zero.
        /// </summary>
        private static bool ToBool(object value, bool defaultValue)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            try { return Convert.ToBoolean(value); } catch { return defaultValue; }
        }

        /// <summary>
        /// Does nothing when the table is absent. Otherwise adds missing columns, then clamps rows
        /// so Copies is at least 1, PaperType is 40 or 80, and PrintMode is 1 or 2; the clamp goes
        /// through EXEC so that it compiles after the columns are added.
        /// </summary>
        private static void EnsurePrintGroupPrinterColumns(SqlConnection conn)
        {
            const string sql = @"
IF OBJECT_ID(N'dbo.PrintGroupPrinter', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PrintGroupPrinter', 'PaperType') IS NULL
    BEGIN
        ALTER TABLE dbo.PrintGroupPrinter ADD PaperType INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PaperType DEFAULT(80);
    END;

    IF COL_LENGTH('dbo.PrintGroupPrinter', 'PrintMode') IS NULL
    BEGIN
        ALTER TABLE dbo.PrintGroupPrinter ADD PrintMode INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PrintMode DEFAULT(1);
    END;

    IF COL_LENGTH('dbo.PrintGroupPrinter', 'Copies') IS NULL
    BEGIN
        ALTER TABLE dbo.PrintGroupPrinter ADD Copies INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_Copies DEFAULT(1);
    END;

    EXEC(N'UPDATE dbo.PrintGroupPrinter
       SET Copies = CASE WHEN ISNULL(Copies,0) <= 0 THEN 1 ELSE Copies END,
           PaperType = CASE WHEN ISNULL(PaperType,0) IN (40,80) THEN PaperType ELSE 80 END,
           PrintMode = CASE WHEN ISNULL(PrintMode,0) IN (1,2) THEN PrintMode ELSE 1 END');
END";
            using (var cmd = new SqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads a group in two queries on the same connection: the header selected by ID when one
        /// is given, otherwise by name, and then its printer rows.
        /// </summary>
        private static PrintGroupInfo LoadGroup(SqlConnection conn, int? id, string groupName)
        {
            PrintGroupInfo group = null;
            string headerSql = id.HasValue
                ? "SELECT TOP 1 PrintGroupID, GroupName FROM dbo.PrintGroup WHERE PrintGroupID=@ID"
                : "SELECT TOP 1 PrintGroupID, GroupName FROM dbo.PrintGroup WHERE GroupName=@Name";

            using (var cmd = new SqlCommand(headerSql, conn))
            {
                if (id.HasValue) cmd.Parameters.AddWithValue("@ID", id.Value);
                else cmd.Parameters.AddWithValue("@Name", groupName ?? string.Empty);

                using (var rd = cmd.ExecuteReader())
                {
                    if (rd.Read())
                    {
                        group = new PrintGroupInfo
                        {
                            PrintGroupID = rd["PrintGroupID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PrintGroupID"]),
                            GroupName = rd["GroupName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["GroupName"])
                        };
                    }
                }
            }

            // An unknown group returns null without querying printers.
            if (group == null) return null;

            // Ordering by ID keeps Targets in the same order on every load.
            const string bodySql = @"
SELECT ID, PrinterName, Copies, PaperType, PrintMode
FROM dbo.PrintGroupPrinter
WHERE PrintGroupID=@ID
ORDER BY ID";

            using (var cmd = new SqlCommand(bodySql, conn))
            {
                cmd.Parameters.AddWithValue("@ID", group.PrintGroupID);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Copies is clamped to at least 1 here as well, so 0 or -2 becomes 1;
                        // PaperType and PrintMode are read as stored, relying on the column script
                        // that runs before this method to have clamped them.
                        group.Targets.Add(new PrintTarget
                        {
                            ID = rd["ID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["ID"]),
                            PrinterName = rd["PrinterName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["PrinterName"]),
                            Copies = rd["Copies"] == DBNull.Value ? 1 : Math.Max(1, Convert.ToInt32(rd["Copies"])),
                            PaperType = rd["PaperType"] == DBNull.Value ? 80 : Convert.ToInt32(rd["PaperType"]),
                            PrintMode = rd["PrintMode"] == DBNull.Value ? 1 : Convert.ToInt32(rd["PrintMode"])
                        });
                    }
                }
            }

            return group;
        }
    }
}
