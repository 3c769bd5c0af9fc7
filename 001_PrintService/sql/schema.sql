-- Tables that PrintTaskRepository reads and the print service does not create itself, with only
-- the columns its SQL uses. Printsetting is created by the service; PrintGroupPrinter's Copies,
-- PaperType and PrintMode are added by EnsurePrintGroupPrinterColumns.
IF OBJECT_ID(N'dbo.Printtask', N'U') IS NULL
    CREATE TABLE dbo.Printtask
    (
        ID BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Printtask PRIMARY KEY,
        Data NVARCHAR(MAX) NULL,
        [Time] DATETIME NOT NULL CONSTRAINT DF_Printtask_Time DEFAULT(GETDATE())
    );

IF OBJECT_ID(N'dbo.PrintGroup', N'U') IS NULL
    CREATE TABLE dbo.PrintGroup
    (
        PrintGroupID INT NOT NULL CONSTRAINT PK_PrintGroup PRIMARY KEY,
        GroupName NVARCHAR(100) NOT NULL
    );

IF OBJECT_ID(N'dbo.PrintGroupPrinter', N'U') IS NULL
    CREATE TABLE dbo.PrintGroupPrinter
    (
        ID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintGroupPrinter PRIMARY KEY,
        PrintGroupID INT NOT NULL,
        PrinterName NVARCHAR(200) NOT NULL
    );

IF OBJECT_ID(N'dbo.Articuloclase', N'U') IS NULL
    CREATE TABLE dbo.Articuloclase
    (
        ClaseID INT NOT NULL CONSTRAINT PK_Articuloclase PRIMARY KEY,
        ClaseName NVARCHAR(100) NULL,
        Orden INT NULL
    );

IF OBJECT_ID(N'dbo.Articulo', N'U') IS NULL
    CREATE TABLE dbo.Articulo
    (
        ProductID INT NOT NULL CONSTRAINT PK_Articulo PRIMARY KEY,
        CategoryID INT NULL
    );

IF OBJECT_ID(N'dbo.SalesDetail', N'U') IS NULL
    CREATE TABLE dbo.SalesDetail
    (
        DetailID INT NOT NULL CONSTRAINT PK_SalesDetail PRIMARY KEY,
        SalesID INT NOT NULL,
        ProductID INT NOT NULL
    );

IF OBJECT_ID(N'dbo.HoldDetail', N'U') IS NULL
    CREATE TABLE dbo.HoldDetail
    (
        HoldDetailID INT NOT NULL CONSTRAINT PK_HoldDetail PRIMARY KEY,
        HoldID INT NOT NULL,
        ProductID INT NOT NULL
    );
