-- PelreRex's per-company procedure jobs (AVR, PRC, REG, RPD, COL, DEP, TRI/PRI, VAL, PLT, MDB's archive): the objects
-- of a company's database, in their plainest working form. Run in that database (USE <company> first); the company
-- is the row of xecutive.dbo.societati whose denumire is the database's name. Re-running is harmless.
-- date_soc, setari and arhiva (MDB keeps its old operation logs there) are in 00_societate.sql, run before this.

-- working points; id 1 is head office, replicare_email = 1 sends its data to head office by e-mail (TRI)
IF OBJECT_ID('dbo.plucru') IS NULL
CREATE TABLE dbo.plucru (
    id INT NOT NULL PRIMARY KEY,
    denumire NVARCHAR(200) NOT NULL DEFAULT '',
    email NVARCHAR(200) NOT NULL DEFAULT '',
    replicare_email BIT NOT NULL DEFAULT 0
)
GO

-- what each task procedure was asked, one row a call
IF OBJECT_ID('dbo.tasks_executii') IS NULL
CREATE TABLE dbo.tasks_executii (
    id INT IDENTITY(1,1) PRIMARY KEY,
    procedura NVARCHAR(128) NOT NULL,
    id_task INT NULL,
    parametri NVARCHAR(MAX) NOT NULL DEFAULT '',
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO

-- warnings (AVR), REGES (REG) and reports (RPD) of a task
CREATE OR ALTER PROCEDURE dbo.Tasks_GenereazaAvertizari @id_task INT AS
    INSERT INTO dbo.tasks_executii (procedura, id_task) VALUES ('Tasks_GenereazaAvertizari', @id_task)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Reges @id_task INT AS
    INSERT INTO dbo.tasks_executii (procedura, id_task) VALUES ('Tasks_Reges', @id_task)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Rapoarte @id_task INT AS
    INSERT INTO dbo.tasks_executii (procedura, id_task) VALUES ('Tasks_Rapoarte', @id_task)
GO

-- the procedures a PRC task runs, in order; Tasks_Proceduri runs them and returns one mesaj a procedure
IF OBJECT_ID('dbo.tasks_proceduri') IS NULL
CREATE TABLE dbo.tasks_proceduri (id_task INT NOT NULL, ordine INT NOT NULL, procedura NVARCHAR(128) NOT NULL, PRIMARY KEY (id_task, ordine))
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Proceduri @id_task INT AS
BEGIN
    SET NOCOUNT ON
    DECLARE @rezultat TABLE (mesaj NVARCHAR(500))
    DECLARE @ordine INT = -2147483648, @procedura NVARCHAR(128)
    WHILE 1 = 1
    BEGIN
        SET @procedura = NULL
        SELECT TOP (1) @ordine = ordine, @procedura = procedura FROM dbo.tasks_proceduri WHERE id_task = @id_task AND ordine > @ordine ORDER BY ordine
        IF @procedura IS NULL BREAK
        EXEC (N'EXEC dbo.' + QUOTENAME(@procedura))
        INSERT INTO @rezultat (mesaj) VALUES (N'Procedura ' + @procedura + N' a rulat')
    END
    INSERT INTO dbo.tasks_executii (procedura, id_task) VALUES ('Tasks_Proceduri', @id_task)
    SELECT mesaj FROM @rezultat
END
GO

-- accounting notes (COL): each operation gives one note; a collection makes again the notes of the operations from
-- the day the company was queued with (xecutive.dbo.tasks_colectare_nc.data_start) on
IF OBJECT_ID('dbo.operatii') IS NULL
CREATE TABLE dbo.operatii (
    id INT IDENTITY(1,1) PRIMARY KEY,
    data DATE NOT NULL,
    cont_debit VARCHAR(20) NOT NULL,
    cont_credit VARCHAR(20) NOT NULL,
    suma DECIMAL(18,2) NOT NULL,
    explicatie NVARCHAR(200) NOT NULL DEFAULT ''
)
GO
IF OBJECT_ID('dbo.note_contabile') IS NULL
CREATE TABLE dbo.note_contabile (
    id INT IDENTITY(1,1) PRIMARY KEY,
    id_operatie INT NOT NULL,
    data DATE NOT NULL,
    cont_debit VARCHAR(20) NOT NULL,
    cont_credit VARCHAR(20) NOT NULL,
    suma DECIMAL(18,2) NOT NULL,
    explicatie NVARCHAR(200) NOT NULL DEFAULT '',
    data_colectare DATETIME NOT NULL DEFAULT GETDATE()
)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Colectare_NC @id_soc INT AS
BEGIN
    SET NOCOUNT ON
    DECLARE @de_la DATE = (SELECT CAST(data_start AS DATE) FROM xecutive.dbo.tasks_colectare_nc WHERE id_soc = @id_soc)
    IF @de_la IS NULL RETURN
    DELETE FROM dbo.note_contabile WHERE data >= @de_la
    INSERT INTO dbo.note_contabile (id_operatie, data, cont_debit, cont_credit, suma, explicatie, data_colectare)
    SELECT id, data, cont_debit, cont_credit, suma, explicatie, GETDATE() FROM dbo.operatii WHERE data >= @de_la
    INSERT INTO dbo.tasks_executii (procedura, parametri) VALUES ('Tasks_Colectare_NC', 'de la ' + CONVERT(VARCHAR(10), @de_la, 23))
END
GO

-- the accounting file (DEP): processing clears the company's deprocesat mark in xecutive.dbo.dosare_contabile
CREATE OR ALTER PROCEDURE dbo.Tasks_DosarContabil_procesare AS
BEGIN
    SET NOCOUNT ON
    UPDATE xecutive.dbo.dosare_contabile SET deprocesat = 0
     WHERE deprocesat = 1 AND db_guid IN (SELECT db_guid FROM xecutive.dbo.societati WHERE denumire = DB_NAME())
    INSERT INTO dbo.tasks_executii (procedura) VALUES ('Tasks_DosarContabil_procesare')
END
GO

-- replication between working points (TRI sends, PRI receives): online, or for TRI by e-mail to head office with a
-- copy of the database made in the server's backup folder
IF OBJECT_ID('dbo.replicari') IS NULL
CREATE TABLE dbo.replicari (
    id INT IDENTITY(1,1) PRIMARY KEY,
    trimitere BIT NOT NULL,
    prin_email BIT NOT NULL DEFAULT 0,
    punct_lucru_destinatie INT NULL,
    fisier NVARCHAR(500) NOT NULL DEFAULT '',
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Replicare_Online @trimitere BIT AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.replicari (trimitere) VALUES (@trimitere)
END
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Replicare_Email @punct_lucru_destinatie INT AS
BEGIN
    SET NOCOUNT ON
    DECLARE @cod_soc INT, @pl_soc INT, @pct NVARCHAR(200)
    SELECT @cod_soc = s.cod_soc, @pl_soc = s.id_pct, @pct = ISNULL(p.denumire, '') FROM dbo.date_soc s LEFT JOIN dbo.plucru p ON p.id = s.id_pct
    DECLARE @db NVARCHAR(128) = DB_NAME()
    DECLARE @dir NVARCHAR(400) = CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS NVARCHAR(400))
    DECLARE @fisier NVARCHAR(500) = @dir + IIF(LEFT(@dir, 1) = '/', '/', '\') + 'replik_' + CAST(@cod_soc AS VARCHAR(10)) + '_'
        + CAST(@pl_soc AS VARCHAR(10)) + '_' + CAST(@punct_lucru_destinatie AS VARCHAR(10)) + '.bak'
    BACKUP DATABASE @db TO DISK = @fisier WITH INIT, COPY_ONLY
    INSERT INTO dbo.replicari (trimitere, prin_email, punct_lucru_destinatie, fisier) VALUES (1, 1, @punct_lucru_destinatie, @fisier)
    SELECT fisier_bak = @fisier, cod_soc = @cod_soc, pl_soc = @pl_soc,
           mesaj_email = N'Datele punctului de lucru ' + CAST(@pl_soc AS VARCHAR(10)) + N' ' + @pct + N' (' + @db + N') pentru punctul de lucru '
               + CAST(@punct_lucru_destinatie AS VARCHAR(10)) + N' sunt in fisierul atasat.'
END
GO

-- exchange rates (VAL): the rate for transactions and the one for revaluations of a currency on a day
IF OBJECT_ID('dbo.curs_valutar') IS NULL
CREATE TABLE dbo.curs_valutar (
    simbol VARCHAR(3) NOT NULL,
    data DATE NOT NULL,
    curs_tranzactii DECIMAL(18,4) NOT NULL,
    curs_reevaluare DECIMAL(18,4) NOT NULL,
    PRIMARY KEY (simbol, data)
)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_ActualizareCursDevize @simbol VARCHAR(3), @data DATE, @curs_tranzactii DECIMAL(18,4), @curs_reevaluare DECIMAL(18,4) AS
BEGIN
    SET NOCOUNT ON
    UPDATE dbo.curs_valutar SET curs_tranzactii = @curs_tranzactii, curs_reevaluare = @curs_reevaluare WHERE simbol = @simbol AND data = @data
    IF @@ROWCOUNT = 0
        INSERT INTO dbo.curs_valutar (simbol, data, curs_tranzactii, curs_reevaluare) VALUES (@simbol, @data, @curs_tranzactii, @curs_reevaluare)
END
GO

-- payment proposals (PLT): those not yet sent go to the bank as JSON; the bank's signing link is kept on the proposal
-- and the operator who made it is notified
IF OBJECT_ID('dbo.propuneri_plata') IS NULL
CREATE TABLE dbo.propuneri_plata (
    anluna INT NOT NULL,
    pct_lcr INT NOT NULL,
    id INT NOT NULL,
    document NVARCHAR(50) NOT NULL,
    beneficiar NVARCHAR(200) NOT NULL,
    iban VARCHAR(34) NOT NULL,
    suma DECIMAL(18,2) NOT NULL,
    moneda CHAR(3) NOT NULL DEFAULT 'RON',
    detalii NVARCHAR(200) NOT NULL DEFAULT '',
    operator NVARCHAR(100) NOT NULL DEFAULT '',
    link NVARCHAR(500) NULL,
    data_transmitere DATETIME NULL,
    PRIMARY KEY (anluna, pct_lcr, id)
)
GO
IF OBJECT_ID('dbo.notificari') IS NULL
CREATE TABLE dbo.notificari (
    id INT IDENTITY(1,1) PRIMARY KEY,
    operator NVARCHAR(100) NOT NULL,
    mesaj NVARCHAR(1000) NOT NULL,
    data_cr DATETIME NOT NULL DEFAULT GETDATE(),
    citita BIT NOT NULL DEFAULT 0
)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Generare_Propuneri_Plata @cod_client NVARCHAR(50) AS
BEGIN
    SET NOCOUNT ON
    SELECT anluna, pct_lcr, id, document,
           JSONResult = N'{"client_code":"' + STRING_ESCAPE(@cod_client, 'json') + N'","reference":"' + STRING_ESCAPE(document, 'json')
               + N'","beneficiary_name":"' + STRING_ESCAPE(beneficiar, 'json') + N'","beneficiary_iban":"' + STRING_ESCAPE(iban, 'json')
               + N'","amount":' + CAST(suma AS NVARCHAR(30)) + N',"currency":"' + STRING_ESCAPE(moneda, 'json')
               + N'","description":"' + STRING_ESCAPE(detalii, 'json') + N'"}'
      FROM dbo.propuneri_plata
     WHERE link IS NULL
     ORDER BY anluna, pct_lcr, id
END
GO
CREATE OR ALTER PROCEDURE dbo.propuneri_plata_notificare_operator @al_doc INT, @pl_doc INT, @id_doc INT, @link NVARCHAR(500) AS
BEGIN
    SET NOCOUNT ON
    DECLARE @operator NVARCHAR(100), @mesaj NVARCHAR(1000)
    UPDATE dbo.propuneri_plata SET link = @link, data_transmitere = GETDATE() WHERE anluna = @al_doc AND pct_lcr = @pl_doc AND id = @id_doc
    SELECT @operator = operator, @mesaj = N'Propunerea de plata ' + document + N' catre ' + beneficiar + N' a fost transmisa bancii; se semneaza la ' + @link
      FROM dbo.propuneri_plata WHERE anluna = @al_doc AND pct_lcr = @pl_doc AND id = @id_doc
    IF @mesaj IS NULL RETURN
    INSERT INTO dbo.notificari (operator, mesaj) VALUES (@operator, @mesaj)
    SELECT @mesaj AS mesaj
END
GO

