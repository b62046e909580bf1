-- PelreRex's per-company procedure jobs (AVR, PRC, REG, RPD, COL, DEP, TRI/PRI, MDB, VAL, PAT, PLT): the xecutive
-- objects they call, in their plainest working form. Each company's own objects are in societate/10_proceduri.sql,
-- run in that company's database. Re-running is harmless.
USE xecutive
GO

-- days off besides Saturdays and Sundays (legal holidays)
IF OBJECT_ID('dbo.zile_libere') IS NULL
CREATE TABLE dbo.zile_libere (data DATE NOT NULL PRIMARY KEY, denumire NVARCHAR(100) NOT NULL DEFAULT '')
GO

-- 1 for a working day: Monday to Friday (counted from Monday 1 January 1900, whatever DATEFIRST is) and no holiday
CREATE OR ALTER FUNCTION dbo.zi_lucr (@data DATE) RETURNS BIT AS
BEGIN
    RETURN (CASE WHEN DATEDIFF(DAY, '19000101', @data) % 7 >= 5 OR EXISTS (SELECT 1 FROM dbo.zile_libere WHERE data = CAST(@data AS DATE)) THEN 0 ELSE 1 END)
END
GO

-- the day @nr working days after @data (before it for a negative @nr)
CREATE OR ALTER FUNCTION dbo.dateadd_zlcr (@data DATE, @nr INT) RETURNS DATE AS
BEGIN
    DECLARE @pas INT = SIGN(@nr)
    WHILE @nr <> 0
    BEGIN
        SET @data = DATEADD(DAY, @pas, @data)
        IF dbo.zi_lucr(@data) = 1 SET @nr = @nr - @pas
    END
    RETURN @data
END
GO

-- note collection (COL): tasks_colectare_nc.data_start (00_xecutive.sql) is the first day whose notes a company
-- wants collected again; Tasks_colectare_nc_get hands the worker those companies, Tasks_Colectare_NC (in the
-- company) collects from that day on, and the worker clears data_start.

-- database maintenance (MDB): 'reindex' rebuilds every index of the database; each operation goes to log_operare
CREATE OR ALTER PROCEDURE dbo.Mentenanta_bazedate @bazadedate NVARCHAR(128), @operatie VARCHAR(20) AS
BEGIN
    SET NOCOUNT ON
    IF DB_ID(@bazadedate) IS NULL
    BEGIN
        RAISERROR('Baza de date %s nu exista', 16, 1, @bazadedate)
        RETURN
    END
    IF @operatie <> 'reindex'
    BEGIN
        RAISERROR('Operatia de mentenanta %s nu este cunoscuta', 16, 1, @operatie)
        RETURN
    END
    DECLARE @comenzi NVARCHAR(MAX), @nr_tabele INT
    DECLARE @sql NVARCHAR(MAX) = N'SELECT @comenzi = STRING_AGG(CAST(N''ALTER INDEX ALL ON ' + QUOTENAME(@bazadedate) + N'.dbo.'' + QUOTENAME(name) + N'' REBUILD'' AS NVARCHAR(MAX)), N''; ''), @nr_tabele = COUNT(*) FROM '
        + QUOTENAME(@bazadedate) + N'.sys.tables'
    EXEC sp_executesql @sql, N'@comenzi NVARCHAR(MAX) OUTPUT, @nr_tabele INT OUTPUT', @comenzi OUTPUT, @nr_tabele OUTPUT
    IF @comenzi IS NOT NULL EXEC (@comenzi)
    INSERT INTO dbo.log_operare (data, modul, operatie, detalii, societate)
    VALUES (GETDATE(), 'PelreRex', 'Mentenanta baze de date', @operatie + ': ' + CAST(@nr_tabele AS VARCHAR(10)) + ' tabele', @bazadedate)
END
GO

-- patch news (PAT): what the patch server answered, kept when it differs from the last answer
IF OBJECT_ID('dbo.tasks_patch') IS NULL
CREATE TABLE dbo.tasks_patch (
    id INT IDENTITY(1,1) PRIMARY KEY,
    data DATETIME NOT NULL DEFAULT GETDATE(),
    continut NVARCHAR(MAX) NOT NULL
)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Patch_AddInfo @patchContent NVARCHAR(MAX) AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT 1 FROM dbo.tasks_patch WHERE id = (SELECT MAX(id) FROM dbo.tasks_patch) AND continut = @patchContent)
        INSERT INTO dbo.tasks_patch (data, continut) VALUES (GETDATE(), @patchContent)
END
GO
