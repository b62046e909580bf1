-- The archive of a company database (ARH, TaskOperatiiArhiva): the documents the application keeps, each linked to
-- a record (tip_leg, al_leg, pl_leg, id_leg). A document is handed over with its content in bin and an operation W
-- in xecutive.dbo.tasks_arhiva; ARH writes it to XARHIVA\<company>\<tip_leg>\x<id> beside the xecutive data file
-- and clears bin. Run in the company database; re-running is harmless.
IF OBJECT_ID('dbo.arhiva') IS NULL
CREATE TABLE dbo.arhiva (
    id BIGINT IDENTITY(1,1) PRIMARY KEY,
    tip_leg NVARCHAR(50) NOT NULL DEFAULT '',
    al_leg INT NULL,
    pl_leg INT NULL,
    id_leg NUMERIC(18,0) NULL,
    denumire NVARCHAR(260) NOT NULL DEFAULT '',
    extensie NVARCHAR(20) NOT NULL DEFAULT '',
    tip_doc NVARCHAR(50) NOT NULL DEFAULT '',
    data_doc DATETIME NULL,
    descriere NVARCHAR(MAX) NOT NULL DEFAULT '',
    sursa NVARCHAR(100) NOT NULL DEFAULT '',
    bin VARBINARY(MAX) NULL
)
GO
