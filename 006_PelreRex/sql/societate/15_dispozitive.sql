-- Door controllers (MON, TaskMonitorizareAcces) and price-check terminals (SCN, TaskScanareCodBare): the objects
-- they use in a company database. Run in the company database, after 00_societate.sql (nomen3); re-running is harmless.

-- door controllers: ip is where their commands go (port 27016); id_ctrl stays NULL until the version is read
IF OBJECT_ID('dbo.ht_online_disp') IS NULL
CREATE TABLE dbo.ht_online_disp (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    ip VARCHAR(50) NOT NULL,
    id_ctrl NUMERIC(18,0) NULL,
    versiune VARCHAR(50) NULL
)
GO

-- commands queued for the controllers, sent oldest first; raspuns is NULL until the controller has answered
IF OBJECT_ID('dbo.ht_online_msg') IS NULL
CREATE TABLE dbo.ht_online_msg (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    id_ctrl NUMERIC(18,0) NOT NULL,
    mesaj VARCHAR(500) NOT NULL,
    raspuns VARCHAR(500) NULL,
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO

-- events the controllers send (port 27015), as received
IF OBJECT_ID('dbo.ht_online_events') IS NULL
CREATE TABLE dbo.ht_online_events (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    data DATETIME NOT NULL DEFAULT GETDATE(),
    ip_sursa VARCHAR(50) NOT NULL,
    id_disp NUMERIC(18,0) NULL,
    continut VARCHAR(500) NOT NULL
)
GO

CREATE OR ALTER PROCEDURE dbo.ht_online_events_insert @ip_sursa VARCHAR(50), @continut VARCHAR(500) AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.ht_online_events (ip_sursa, id_disp, continut)
    VALUES (@ip_sursa, (SELECT TOP 1 id FROM dbo.ht_online_disp WHERE ip = @ip_sursa ORDER BY id), @continut)
END
GO

-- a controller's version: queues the version command (STX VER ETX) for it; once the controller has answered
-- (STX 00 version ETX), keeps the version and marks the controller as read
CREATE OR ALTER PROCEDURE dbo.ht_online_ver_ctrl @id_ctrl NUMERIC(18,0) AS
BEGIN
    SET NOCOUNT ON
    DECLARE @raspuns VARCHAR(500)
    SELECT TOP 1 @raspuns = raspuns FROM dbo.ht_online_msg
     WHERE id_ctrl = @id_ctrl AND mesaj = CHAR(2) + 'VER' + CHAR(3) AND raspuns IS NOT NULL ORDER BY id DESC
    IF @raspuns IS NOT NULL
        UPDATE dbo.ht_online_disp SET versiune = SUBSTRING(@raspuns, 4, LEN(@raspuns) - 4), id_ctrl = @id_ctrl WHERE id = @id_ctrl
    ELSE IF NOT EXISTS (SELECT 1 FROM dbo.ht_online_msg WHERE id_ctrl = @id_ctrl AND mesaj = CHAR(2) + 'VER' + CHAR(3))
        INSERT INTO dbo.ht_online_msg (id_ctrl, mesaj) VALUES (@id_ctrl, CHAR(2) + 'VER' + CHAR(3))
END
GO

-- a product's further codes: descriere 'Cod origine' is another barcode of the product
IF OBJECT_ID('dbo.nomen4') IS NULL
CREATE TABLE dbo.nomen4 (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    descriere NVARCHAR(100) NOT NULL,
    cod_ext VARCHAR(50) NOT NULL
)
GO

-- the list price with VAT of a product in a gest on a date; in this plainest form the product's own price
CREATE OR ALTER FUNCTION dbo.sel_pret_lista (@data DATETIME, @pl_gest SMALLINT, @id_gest NUMERIC(18,0), @pl_pr SMALLINT,
    @id_pr NUMERIC(18,0), @tip_pret VARCHAR(3), @pl_cli SMALLINT, @id_cli NUMERIC(18,0), @id_lista NUMERIC(18,0),
    @cantitate NUMERIC(18,3), @cu_tva BIT)
RETURNS TABLE AS RETURN (SELECT CAST(puv_tva AS NUMERIC(18,2)) AS puv_tva FROM dbo.nomen3 WHERE pct_lcr = @pl_pr AND id = @id_pr)
GO
