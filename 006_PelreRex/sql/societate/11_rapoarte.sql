-- ERP reports (RAP, TaskErpReports) and portal e-mail requests (MPO, TaskPortalEmail): the objects of a
-- company database, in their plainest working form. Run in that database (USE <company> first), after 00_societate.sql
-- (setari: Mail*, the account and SMTP server its reports are e-mailed from; arhiva, where reports are archived).

-- the printers the device service reaches (url-serviciu-device<nr_disp> in PelreRex.ini)
IF OBJECT_ID('dbo.ecr_disp_print') IS NULL
CREATE TABLE dbo.ecr_disp_print (
    id INT IDENTITY(1,1) PRIMARY KEY,
    nr_disp INT NOT NULL DEFAULT 1,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    limbaj NVARCHAR(50) NOT NULL DEFAULT '',
    driver NVARCHAR(100) NOT NULL DEFAULT '',
    conn_ip_port NVARCHAR(100) NOT NULL DEFAULT '',
    com_port NVARCHAR(20) NOT NULL DEFAULT '',
    com_baud INT NOT NULL DEFAULT 0,
    com_databit INT NOT NULL DEFAULT 0,
    com_stopbit INT NOT NULL DEFAULT 0,
    com_parity NVARCHAR(10) NOT NULL DEFAULT '',
    com_protocol NVARCHAR(20) NOT NULL DEFAULT '',
    com_terminator NVARCHAR(20) NOT NULL DEFAULT ''
)
GO

-- the accounting file's journal: when its automatic report was made, or why it failed
IF OBJECT_ID('dbo.dosar_contabil_jurnal') IS NULL
CREATE TABLE dbo.dosar_contabil_jurnal (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    descriere NVARCHAR(500) NOT NULL DEFAULT '',
    data_raport_auto DATETIME NULL,
    eroare_raport_auto NVARCHAR(MAX) NOT NULL DEFAULT ''
)
GO
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_actualizeaza_jurnal_raport_auto @id_jurnal NUMERIC(18,0), @eroare NVARCHAR(MAX) = NULL AS
BEGIN
    SET NOCOUNT ON
    UPDATE dbo.dosar_contabil_jurnal SET data_raport_auto = GETDATE(), eroare_raport_auto = ISNULL(@eroare, '') WHERE id = @id_jurnal
END
GO

-- the portal mailboxes (POP3) read by MPO; cod: FluturasiSalarii, ServiceCRM, FisaClient, FisaFurnizor or
-- DesRapSal; id_rap/id_rap_sup: the report sent back (payslip, client or supplier sheet)
IF OBJECT_ID('dbo.emailportallist') IS NULL
CREATE TABLE dbo.emailportallist (
    cod NVARCHAR(50) NOT NULL PRIMARY KEY,
    email NVARCHAR(200) NOT NULL DEFAULT '',
    pass NVARCHAR(200) NOT NULL DEFAULT '',
    pop_server NVARCHAR(200) NOT NULL DEFAULT '',
    pop_port INT NOT NULL DEFAULT 110,
    pop_ssl BIT NOT NULL DEFAULT 0,
    activ BIT NOT NULL DEFAULT 1,
    id_rap NUMERIC(18,0) NOT NULL DEFAULT 0,
    id_rap_sup NUMERIC(18,0) NULL
)
GO

-- who may ask: employees (desemnat: may ask for the reports of DesRapSal), clients and suppliers
IF OBJECT_ID('dbo.salariati') IS NULL
CREATE TABLE dbo.salariati (
    pl_pers SMALLINT NOT NULL,
    id_pers NUMERIC(18,0) NOT NULL,
    nume NVARCHAR(200) NOT NULL DEFAULT '',
    email NVARCHAR(200) NOT NULL DEFAULT '',
    desemnat BIT NOT NULL DEFAULT 0,
    PRIMARY KEY (pl_pers, id_pers)
)
GO
IF OBJECT_ID('dbo.parteneri') IS NULL
CREATE TABLE dbo.parteneri (
    pl_part SMALLINT NOT NULL,
    id_part NUMERIC(18,0) NOT NULL,
    denumire NVARCHAR(200) NOT NULL DEFAULT '',
    email NVARCHAR(200) NOT NULL DEFAULT '',
    client BIT NOT NULL DEFAULT 0,
    furnizor BIT NOT NULL DEFAULT 0,
    PRIMARY KEY (pl_part, id_part)
)
GO
-- the reports DesRapSal sends: those whose denumire_rap the request's subject names
IF OBJECT_ID('dbo.emailportal_rapoarte') IS NULL
CREATE TABLE dbo.emailportal_rapoarte (
    id INT IDENTITY(1,1) PRIMARY KEY,
    cod NVARCHAR(50) NOT NULL,
    id_rap NUMERIC(18,0) NOT NULL,
    id_rap_sup NUMERIC(18,0) NULL,
    denumire_rap NVARCHAR(200) NOT NULL
)
GO
-- service requests (CRM) and the employees' answers to them by e-mail
IF OBJECT_ID('dbo.crm_sesizari') IS NULL
CREATE TABLE dbo.crm_sesizari (
    id INT IDENTITY(1,1) PRIMARY KEY,
    descriere NVARCHAR(MAX) NOT NULL DEFAULT '',
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO
IF OBJECT_ID('dbo.crm_sesizari_mesaje') IS NULL
CREATE TABLE dbo.crm_sesizari_mesaje (
    id INT IDENTITY(1,1) PRIMARY KEY,
    id_sesizare INT NOT NULL,
    email NVARCHAR(200) NOT NULL,
    mesaj NVARCHAR(MAX) NOT NULL,
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO

-- the answers: raspuns is the reply's text; cod_err > 0 sends it without a report
CREATE OR ALTER PROCEDURE dbo.emailportal_fluturasi @codEmailPortalList NVARCHAR(50), @emailSalariat NVARCHAR(200) AS
BEGIN
    SET NOCOUNT ON
    DECLARE @pl SMALLINT, @id NUMERIC(18,0), @nume NVARCHAR(200)
    DECLARE @anluna CHAR(6) = FORMAT(DATEADD(MONTH, -1, GETDATE()), 'yyyyMM')
    SELECT @pl = pl_pers, @id = id_pers, @nume = nume FROM dbo.salariati WHERE email = @emailSalariat
    IF @id IS NULL
        SELECT 'Adresa ' + @emailSalariat + ' nu este a unui salariat.' AS raspuns, 1 AS cod_err, 0 AS pl_pers, 0 AS id_pers,
               '' AS anluna, 0 AS chenzina, CAST(0 AS NUMERIC(18,0)) AS id_rap, CAST(0 AS NUMERIC(18,0)) AS id_rap_sup
    ELSE
        SELECT 'Buna ziua ' + @nume + ', atasat este fluturasul de salariu pe luna ' + @anluna + '.' AS raspuns, 0 AS cod_err,
               @pl AS pl_pers, @id AS id_pers, @anluna AS anluna, 2 AS chenzina, id_rap, id_rap_sup
          FROM dbo.emailportallist WHERE cod = @codEmailPortalList
END
GO

CREATE OR ALTER PROCEDURE dbo.emailportal_service_CRM @emailSalariat NVARCHAR(200), @idSesizare INT, @emailText NVARCHAR(MAX) AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT 1 FROM dbo.salariati WHERE email = @emailSalariat)
        SELECT 'Adresa ' + @emailSalariat + ' nu este a unui salariat.' AS raspuns, 1 AS cod_err
    ELSE IF NOT EXISTS (SELECT 1 FROM dbo.crm_sesizari WHERE id = @idSesizare)
        SELECT 'Sesizarea nr. ' + CAST(@idSesizare AS VARCHAR(10)) + ' nu exista.' AS raspuns, 1 AS cod_err
    ELSE
    BEGIN
        INSERT INTO dbo.crm_sesizari_mesaje (id_sesizare, email, mesaj) VALUES (@idSesizare, @emailSalariat, @emailText)
        SELECT 'Mesajul a fost adaugat la sesizarea nr. ' + CAST(@idSesizare AS VARCHAR(10)) + '.' AS raspuns, 0 AS cod_err
    END
END
GO

CREATE OR ALTER PROCEDURE dbo.emailportal_fisa_client @codEmailPortalList NVARCHAR(50), @emailPartener NVARCHAR(200) AS
BEGIN
    SET NOCOUNT ON
    DECLARE @pl SMALLINT, @id NUMERIC(18,0), @denumire NVARCHAR(200)
    SELECT @pl = pl_part, @id = id_part, @denumire = denumire FROM dbo.parteneri WHERE email = @emailPartener AND client = 1
    IF @id IS NULL
        SELECT 'Adresa ' + @emailPartener + ' nu este a unui client.' AS raspuns, 1 AS cod_err, 0 AS pl_part, 0 AS id_part,
               '' AS anluna, CAST(0 AS NUMERIC(18,0)) AS id_rap, CAST(0 AS NUMERIC(18,0)) AS id_rap_sup
    ELSE
        SELECT 'Buna ziua, atasata este fisa de client a ' + @denumire + '.' AS raspuns, 0 AS cod_err, @pl AS pl_part, @id AS id_part,
               FORMAT(GETDATE(), 'yyyyMM') AS anluna, id_rap, id_rap_sup
          FROM dbo.emailportallist WHERE cod = @codEmailPortalList
END
GO

CREATE OR ALTER PROCEDURE dbo.emailportal_fisa_furnizor @codEmailPortalList NVARCHAR(50), @emailPartener NVARCHAR(200) AS
BEGIN
    SET NOCOUNT ON
    DECLARE @pl SMALLINT, @id NUMERIC(18,0), @denumire NVARCHAR(200)
    SELECT @pl = pl_part, @id = id_part, @denumire = denumire FROM dbo.parteneri WHERE email = @emailPartener AND furnizor = 1
    IF @id IS NULL
        SELECT 'Adresa ' + @emailPartener + ' nu este a unui furnizor.' AS raspuns, 1 AS cod_err, 0 AS pl_part, 0 AS id_part,
               '' AS anluna, CAST(0 AS NUMERIC(18,0)) AS id_rap, CAST(0 AS NUMERIC(18,0)) AS id_rap_sup
    ELSE
        SELECT 'Buna ziua, atasata este fisa de furnizor a ' + @denumire + '.' AS raspuns, 0 AS cod_err, @pl AS pl_part, @id AS id_part,
               FORMAT(GETDATE(), 'yyyyMM') AS anluna, id_rap, id_rap_sup
          FROM dbo.emailportallist WHERE cod = @codEmailPortalList
END
GO

-- two result sets: the answer (and who asked), then the reports to send; on an error one empty report row,
-- so that the answer still goes out once
CREATE OR ALTER PROCEDURE dbo.emailportal_rapoarte_salariati @codEmailPortalList NVARCHAR(50), @emailPersoanaDesemnata NVARCHAR(200),
    @emailSubiect NVARCHAR(500) AS
BEGIN
    SET NOCOUNT ON
    DECLARE @pl SMALLINT, @id NUMERIC(18,0), @eroare NVARCHAR(500) = ''
    SELECT @pl = pl_pers, @id = id_pers FROM dbo.salariati WHERE email = @emailPersoanaDesemnata AND desemnat = 1
    IF @id IS NULL
        SET @eroare = 'Adresa ' + @emailPersoanaDesemnata + ' nu este a unei persoane desemnate sa ceara rapoarte.'
    ELSE IF NOT EXISTS (SELECT 1 FROM dbo.emailportal_rapoarte WHERE cod = @codEmailPortalList AND CHARINDEX(denumire_rap, @emailSubiect) > 0)
        SET @eroare = 'Subiectul ''' + @emailSubiect + ''' nu numeste niciun raport.'
    IF @eroare <> ''
    BEGIN
        SELECT CAST(1 AS TINYINT) AS cod_err, @eroare AS raspuns, CAST(0 AS SMALLINT) AS pl_pers, CAST(0 AS NUMERIC(18,0)) AS id_pers
        SELECT CAST(0 AS NUMERIC(18,0)) AS id_rap, CAST(NULL AS NUMERIC(18,0)) AS id_rap_sup, '' AS denumire_rap
    END
    ELSE
    BEGIN
        SELECT CAST(0 AS TINYINT) AS cod_err, 'Atasate sunt rapoartele cerute.' AS raspuns, CAST(@pl AS SMALLINT) AS pl_pers, CAST(@id AS NUMERIC(18,0)) AS id_pers
        SELECT id_rap, id_rap_sup, denumire_rap FROM dbo.emailportal_rapoarte
         WHERE cod = @codEmailPortalList AND CHARINDEX(denumire_rap, @emailSubiect) > 0 ORDER BY id
    END
END
GO
