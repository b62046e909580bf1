-- The objects every company database holds, whichever jobs use it: run first in the company database (USE <company>
-- first), then the group scripts beside it that its jobs need. Re-running is harmless.

-- the company's data: its working point (id_pct, a row of plucru), its code and its type (M: rates of the National
-- Bank of Moldova, else of rates.example) for TRI and VAL; its fiscal code, GLN (0: the fiscal code identifies the
-- company) and location for EDI
IF OBJECT_ID('dbo.date_soc') IS NULL
CREATE TABLE dbo.date_soc (
    id INT IDENTITY(1,1) PRIMARY KEY,
    denumire NVARCHAR(200) NOT NULL DEFAULT '',
    id_pct INT NOT NULL DEFAULT 1,
    cod_soc INT NOT NULL DEFAULT 1,
    tipsoc CHAR(1) NOT NULL DEFAULT 'R',
    cod_fiscal NVARCHAR(20) NOT NULL DEFAULT '',
    gln NUMERIC(13,0) NOT NULL DEFAULT 0,
    cod_locatie NVARCHAR(50) NOT NULL DEFAULT ''
)
GO

-- the company's settings; usr_id 0 holds the ones for all users (Mail*: the account and SMTP server its mail is sent
-- from, else XECUTIVE's)
IF OBJECT_ID('dbo.setari') IS NULL
CREATE TABLE dbo.setari (usr_id INT NOT NULL DEFAULT 0, par NVARCHAR(50) NOT NULL, [set] NVARCHAR(MAX) NULL, PRIMARY KEY (usr_id, par))
GO

-- the company's archive of documents, each linked to a record (tip_leg, al_leg, pl_leg, id_leg; a document of no
-- record, such as MDB's old operation logs, leaves them NULL). The report engine archives a report here when its row
-- has a sursa. A document is handed over with its content in bin and an operation W in xecutive.dbo.tasks_arhiva;
-- ARH writes it to XARHIVA\<company>\<tip_leg>\x<id> beside the xecutive data file and clears bin.
IF OBJECT_ID('dbo.arhiva') IS NULL
CREATE TABLE dbo.arhiva (
    id BIGINT IDENTITY(1,1) PRIMARY KEY,
    tip_leg NVARCHAR(50) NOT NULL DEFAULT '',
    al_leg INT NULL,
    pl_leg INT NULL,
    id_leg NUMERIC(18,0) NULL,
    denumire NVARCHAR(260) NOT NULL DEFAULT '',
    extensie NVARCHAR(20) NOT NULL DEFAULT '',
    tip_doc NVARCHAR(100) NOT NULL DEFAULT '',
    data_doc DATETIME NULL,
    descriere NVARCHAR(MAX) NOT NULL DEFAULT '',
    bin VARBINARY(MAX) NULL,
    sursa NVARCHAR(100) NOT NULL DEFAULT ''
)
GO

-- products (also read by 004: pct_lcr, id, denumire, descriere); cod_ext is the barcode, puv_tva the list price with VAT
IF OBJECT_ID('dbo.nomen3') IS NULL
CREATE TABLE dbo.nomen3 (
    pct_lcr SMALLINT NOT NULL,
    id NUMERIC(18,0) NOT NULL,
    denumire NVARCHAR(200) NOT NULL,
    descriere NVARCHAR(MAX) NULL,
    cod_ext VARCHAR(50) NULL,
    puv_tva NUMERIC(18,2) NOT NULL DEFAULT 0,
    PRIMARY KEY (pct_lcr, id)
)
GO
