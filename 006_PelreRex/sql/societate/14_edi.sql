-- EDI import/export (task type DOC, TaskImportEdi): the objects of a company database, in their plainest
-- working form. Run in the company database. What a provider brings is handed to its procedura_import with
-- @numeFisier, @continutFisier and @id_EdiProvider; EDI_Import_Fisier stores it in edi_importuri as given.

-- company data and settings the EDI formats read (date_soc and setari: 00_societate.sql, run before this)
CREATE OR ALTER VIEW dbo.date_soc_view AS
SELECT id, denumire, cod_fiscal, gln, cod_locatie FROM dbo.date_soc
GO
-- a setting of the user (0: all users), or the default
CREATE OR ALTER FUNCTION dbo.cit_set(@par NVARCHAR(50), @implicit NVARCHAR(MAX), @usr_id INT, @nivel INT) RETURNS NVARCHAR(MAX) AS
BEGIN
    RETURN (ISNULL((SELECT [set] FROM dbo.setari WHERE par = @par AND usr_id = @usr_id), @implicit))
END
GO
-- a code (GLN) as text, without decimals
CREATE OR ALTER FUNCTION dbo.[string](@valoare NUMERIC(18,0)) RETURNS NVARCHAR(40) AS
BEGIN
    RETURN (CAST(@valoare AS NVARCHAR(40)))
END
GO

-- the EDI providers: where files come from (protocol, cale, mask), who reads them (procedura_import)
IF OBJECT_ID('dbo.EdiProviders') IS NULL
CREATE TABLE dbo.EdiProviders (
    id INT IDENTITY(1,1) PRIMARY KEY,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    format NVARCHAR(100) NOT NULL DEFAULT '',
    protocol VARCHAR(10) NOT NULL DEFAULT '',
    cale NVARCHAR(500) NOT NULL DEFAULT '',
    utilizator NVARCHAR(200) NOT NULL DEFAULT '',
    parola NVARCHAR(200) NOT NULL DEFAULT '',
    cale_cheie_privata NVARCHAR(500) NOT NULL DEFAULT '',
    masca NVARCHAR(200) NOT NULL DEFAULT '',
    procedura_import NVARCHAR(128) NOT NULL DEFAULT '',
    procedura_export NVARCHAR(128) NOT NULL DEFAULT '',
    per_disp SMALLINT NOT NULL DEFAULT 0,
    cui_part NVARCHAR(20) NOT NULL DEFAULT '',
    gln_part NUMERIC(13,0) NOT NULL DEFAULT 0,
    id_esl NUMERIC(18,0) NULL,
    data_start DATETIME NULL,
    access_token NVARCHAR(MAX) NULL,
    refresh_token NVARCHAR(MAX) NULL,
    cale_download NVARCHAR(500) NOT NULL DEFAULT '',
    email_cont NVARCHAR(200) NOT NULL DEFAULT '',
    user_server NVARCHAR(200) NOT NULL DEFAULT '',
    parola_server NVARCHAR(200) NOT NULL DEFAULT '',
    email_server NVARCHAR(200) NOT NULL DEFAULT '',
    port INT NOT NULL DEFAULT 0,
    conexiune_ssl BIT NOT NULL DEFAULT 0,
    email_primire NVARCHAR(200) NOT NULL DEFAULT '',
    pl_cladire INT NOT NULL DEFAULT 0,
    id_cladire INT NOT NULL DEFAULT 0,
    activ BIT NOT NULL DEFAULT 1,
    activ_prog BIT NOT NULL DEFAULT 1
)
GO
CREATE OR ALTER VIEW dbo.EdiProviders_view AS
SELECT * FROM dbo.EdiProviders
GO
-- the other files of a package (CustomFn-PachetDate), each from its folder and mask, in order
IF OBJECT_ID('dbo.EdiProviders_Fisiere') IS NULL
CREATE TABLE dbo.EdiProviders_Fisiere (
    id INT IDENTITY(1,1) PRIMARY KEY,
    id_edi INT NOT NULL,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    cale NVARCHAR(500) NOT NULL DEFAULT '',
    masca NVARCHAR(200) NOT NULL DEFAULT '',
    ordine TINYINT NOT NULL DEFAULT 2,
    obligatoriu BIT NOT NULL DEFAULT 0
)
GO

-- what was imported, as it was given
IF OBJECT_ID('dbo.edi_importuri') IS NULL
CREATE TABLE dbo.edi_importuri (
    id INT IDENTITY(1,1) PRIMARY KEY,
    id_edi INT NOT NULL,
    denumire NVARCHAR(260) NOT NULL DEFAULT '',
    continut NVARCHAR(MAX) NULL,
    identificator NVARCHAR(100) NULL,
    ordine TINYINT NULL,
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Import_Fisier @numeFisier NVARCHAR(260), @continutFisier NVARCHAR(MAX), @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.edi_importuri (id_edi, denumire, continut) VALUES (@id_EdiProvider, @numeFisier, @continutFisier)
END
GO
-- a package: the files read into #tmp_continut on the caller's connection; refused while a mandatory one is missing
CREATE OR ALTER PROCEDURE dbo.EDI_Import_PachetDate @numeFisier NVARCHAR(260), @continutFisier NVARCHAR(MAX), @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    IF EXISTS (SELECT 1 FROM dbo.EdiProviders_Fisiere f WHERE f.id_edi = @id_EdiProvider AND f.obligatoriu = 1
                  AND NOT EXISTS (SELECT 1 FROM #tmp_continut t WHERE t.ordine = f.ordine))
       OR NOT EXISTS (SELECT 1 FROM #tmp_continut WHERE ordine = 1)
    BEGIN
        RAISERROR('Pachetul %s este incomplet', 16, 1, @numeFisier)
        RETURN
    END
    INSERT INTO dbo.edi_importuri (id_edi, denumire, continut, identificator, ordine)
    SELECT @id_EdiProvider, denumire, continut, identificator, ordine FROM #tmp_continut
END
GO

-- Metro: the catalogue (PRODAT) keeps its version for the next request; invoices (INVOIC) are remembered by id
IF OBJECT_ID('dbo.metro_documente') IS NULL
CREATE TABLE dbo.metro_documente (
    id INT IDENTITY(1,1) PRIMARY KEY,
    documentId NVARCHAR(100) NOT NULL,
    documentType VARCHAR(20) NOT NULL,
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Import_Metro_PRODAT @numeFisier NVARCHAR(260), @continutFisier NVARCHAR(MAX), @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    DECLARE @versiune NVARCHAR(20) = JSON_VALUE(@continutFisier, '$.catalogVersion')
    INSERT INTO dbo.edi_importuri (id_edi, denumire, continut) VALUES (@id_EdiProvider, 'PRODAT-' + @versiune, @continutFisier)
    IF EXISTS (SELECT 1 FROM dbo.setari WHERE usr_id = 0 AND par = 'METRO_PRODAT_VER')
        UPDATE dbo.setari SET [set] = @versiune WHERE usr_id = 0 AND par = 'METRO_PRODAT_VER'
    ELSE
        INSERT INTO dbo.setari (usr_id, par, [set]) VALUES (0, 'METRO_PRODAT_VER', @versiune)
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Import_Metro_INVOIC @numeFisier NVARCHAR(260), @continutFisier NVARCHAR(MAX), @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.edi_importuri (id_edi, denumire, continut) VALUES (@id_EdiProvider, @numeFisier, @continutFisier)
    INSERT INTO dbo.metro_documente (documentId, documentType) VALUES (@numeFisier, 'INVOIC')
END
GO

-- fiscal cash registers, by their registration number (NUI)
IF OBJECT_ID('dbo.ecr_disp_fisc') IS NULL
CREATE TABLE dbo.ecr_disp_fisc (
    nr_disp INT NOT NULL PRIMARY KEY,
    nui NVARCHAR(20) NOT NULL DEFAULT '',
    denumire NVARCHAR(100) NOT NULL DEFAULT ''
)
GO

-- electronic shelf labels: a label document (esl) and its lines
IF OBJECT_ID('dbo.esl') IS NULL
CREATE TABLE dbo.esl (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    server NVARCHAR(200) NOT NULL DEFAULT '',
    utilizator NVARCHAR(100) NOT NULL DEFAULT '',
    parola NVARCHAR(100) NOT NULL DEFAULT '',
    store_id BIGINT NOT NULL DEFAULT 0,
    data_sync DATETIME NULL
)
GO
IF OBJECT_ID('dbo.esl_lin') IS NULL
CREATE TABLE dbo.esl_lin (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    id_ant NUMERIC(18,0) NOT NULL,
    cod_eticheta NVARCHAR(50) NOT NULL DEFAULT '',
    cod_ext NVARCHAR(50) NOT NULL DEFAULT '',
    cod_sablon NVARCHAR(100) NOT NULL DEFAULT '',
    item_title NVARCHAR(200) NOT NULL DEFAULT '',
    denpr_scurta NVARCHAR(100) NOT NULL DEFAULT '',
    um NVARCHAR(10) NOT NULL DEFAULT '',
    cod_qr NVARCHAR(100) NOT NULL DEFAULT '',
    specificatii NVARCHAR(500) NOT NULL DEFAULT '',
    pret_vanz DECIMAL(18,2) NOT NULL DEFAULT 0,
    pret_orig DECIMAL(18,2) NOT NULL DEFAULT 0,
    pret_vip DECIMAL(18,2) NOT NULL DEFAULT 0,
    stoc DECIMAL(18,3) NOT NULL DEFAULT 0,
    data_inc DATETIME NULL,
    data_fin DATETIME NULL,
    text_promo NVARCHAR(200) NOT NULL DEFAULT '',
    id_clasa NUMERIC(18,0) NOT NULL DEFAULT 0,
    den_clasa NVARCHAR(100) NOT NULL DEFAULT ''
)
GO
CREATE OR ALTER VIEW dbo.esl_lin_view AS
SELECT * FROM dbo.esl_lin
GO

-- hotel rooms and their availability, sent to the channel manager (YieldPlanet) and booked through it
IF OBJECT_ID('dbo.ht_tipcamera') IS NULL
CREATE TABLE dbo.ht_tipcamera (
    pct_lcr INT NOT NULL DEFAULT 0,
    id INT NOT NULL,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    id_extern NVARCHAR(50) NOT NULL DEFAULT '',
    PRIMARY KEY (pct_lcr, id)
)
GO
IF OBJECT_ID('dbo.ht_tipcamera_disponibilitate') IS NULL
CREATE TABLE dbo.ht_tipcamera_disponibilitate (
    pl_tipcamera INT NOT NULL,
    id_tipcamera INT NOT NULL,
    pl_cladire INT NOT NULL DEFAULT 0,
    id_cladire INT NOT NULL DEFAULT 0,
    [data] DATETIME NOT NULL,
    disponibil INT NOT NULL DEFAULT 0,
    pret DECIMAL(18,2) NOT NULL DEFAULT 0,
    data_mod DATETIME NOT NULL DEFAULT GETDATE(),
    data_trans DATETIME NULL,
    PRIMARY KEY (pl_tipcamera, id_tipcamera, [data])
)
GO
-- one SetRate call per room and day changed since it was last sent
CREATE OR ALTER PROCEDURE dbo.EDI_Export_HTCamere_ChannelManager @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    SELECT '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><SetRate xmlns="XmlServices"><request>'
         + '<Login>' + e.utilizator + '</Login><Password>' + e.parola + '</Password>'
         + '<DateFrom>' + CONVERT(VARCHAR(10), d.[data], 120) + '</DateFrom><DateTill>' + CONVERT(VARCHAR(10), d.[data], 120) + '</DateTill>'
         + '<RoomId>' + t.id_extern + '</RoomId><Rate>' + CAST(d.pret AS VARCHAR(20)) + '</Rate><Availability>' + CAST(d.disponibil AS VARCHAR(10)) + '</Availability>'
         + '</request></SetRate></soap:Body></soap:Envelope>' AS BodyContent,
           GETDATE() AS data_trimitere
      FROM dbo.ht_tipcamera_disponibilitate d
     INNER JOIN dbo.ht_tipcamera t ON d.pl_tipcamera = t.pct_lcr AND d.id_tipcamera = t.id
     INNER JOIN dbo.EdiProviders e ON e.id = @id_EdiProvider AND d.pl_cladire = e.pl_cladire AND d.id_cladire = e.id_cladire
     WHERE t.id_extern <> '' AND (d.data_trans IS NULL OR d.data_trans < d.data_mod)
     ORDER BY t.id_extern, d.[data]
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Import_HTComenzi_ChannelManager_params @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    SELECT '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><GetOrders xmlns="XmlServices"><request>'
         + '<Login>' + utilizator + '</Login><Password>' + parola + '</Password></request></GetOrders></soap:Body></soap:Envelope>'
      FROM dbo.EdiProviders WHERE id = @id_EdiProvider
END
GO
-- stores the bookings received and answers the call that confirms them (one OrderId per booking)
CREATE OR ALTER PROCEDURE dbo.EDI_Import_HTComenzi_ChannelManager @numeFisier NVARCHAR(260), @continutFisier NVARCHAR(MAX), @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.edi_importuri (id_edi, denumire, continut) VALUES (@id_EdiProvider, 'GetOrders', @continutFisier)
    DECLARE @comenzi NVARCHAR(MAX) = ''
    DECLARE @start INT = CHARINDEX('<OrderId>', @continutFisier)
    WHILE @start > 0
    BEGIN
        DECLARE @sfarsit INT = CHARINDEX('</OrderId>', @continutFisier, @start)
        SET @comenzi = @comenzi + SUBSTRING(@continutFisier, @start, @sfarsit - @start + 10)
        SET @start = CHARINDEX('<OrderId>', @continutFisier, @sfarsit)
    END
    SELECT '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><ConfirmOrders xmlns="XmlServices"><request>'
         + '<Login>' + utilizator + '</Login><Password>' + parola + '</Password>' + @comenzi + '</request></ConfirmOrders></soap:Body></soap:Envelope>'
      FROM dbo.EdiProviders WHERE id = @id_EdiProvider
END
GO

-- documents queued for a partner (GITS: PGR, EQC), sent as one JSON array, and the partner's answer
IF OBJECT_ID('dbo.edi_exporturi') IS NULL
CREATE TABLE dbo.edi_exporturi (
    id INT IDENTITY(1,1) PRIMARY KEY,
    id_edi INT NOT NULL,
    tip VARCHAR(20) NOT NULL,
    continut NVARCHAR(MAX) NOT NULL,
    data_cr DATETIME NOT NULL DEFAULT GETDATE(),
    data_trimitere DATETIME NULL,
    raspuns NVARCHAR(MAX) NULL
)
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Export_GITS @tip VARCHAR(20), @id_EdiProvider INT AS
BEGIN
    SET NOCOUNT ON
    DECLARE @json NVARCHAR(MAX) = (SELECT STRING_AGG(continut, ',') FROM dbo.edi_exporturi WHERE id_edi = @id_EdiProvider AND tip = @tip AND data_trimitere IS NULL)
    UPDATE dbo.edi_exporturi SET data_trimitere = GETDATE() WHERE id_edi = @id_EdiProvider AND tip = @tip AND data_trimitere IS NULL
    SELECT '[' + ISNULL(@json, '') + ']'
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Export_GITS_PGR @id_EdiProvider INT AS
BEGIN
    EXEC dbo.EDI_Export_GITS 'PGR', @id_EdiProvider
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Export_GITS_EQC @id_EdiProvider INT AS
BEGIN
    EXEC dbo.EDI_Export_GITS 'EQC', @id_EdiProvider
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Export_GITS_PGR_response @jsonData NVARCHAR(MAX), @id_task INT AS
BEGIN
    UPDATE dbo.edi_exporturi SET raspuns = @jsonData WHERE tip = 'PGR' AND data_trimitere IS NOT NULL AND raspuns IS NULL
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_Export_GITS_EQC_response @jsonData NVARCHAR(MAX), @id_task INT AS
BEGIN
    UPDATE dbo.edi_exporturi SET raspuns = @jsonData WHERE tip = 'EQC' AND data_trimitere IS NOT NULL AND raspuns IS NULL
END
GO
