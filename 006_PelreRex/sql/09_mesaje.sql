-- The message queue of PelreRex's permanent workers: one row in mesaje per message, tip naming the worker
-- that sends it (EML TaskMesajeEmail, UPL TaskMesajeUpload, HTP TaskMesajeHttp, SMS TaskMesajeSms,
-- WAP TaskMesajeWhatsApp), and the view each worker polls. The worker deletes the row once it is handled.
-- Runs on SQL Server and on the stand-in (stubs/SqlServer); re-running is harmless.
IF DB_ID('xecutive') IS NULL CREATE DATABASE xecutive
GO
USE xecutive
GO

-- server: EML the SMTP host (with port, ssl, auth, user, parola); UPL ftp://, ftps://, sftp://, http(s)://,
-- file:// URL of the folder, or "@nexus" (url-ftp-nexus/codact/destinatar); HTP the URL; SMS the provider's URL.
-- destinatar: EML addresses, SMS and WAP phone numbers (comma-separated), UPL "#folder" of "@nexus".
-- subiect of UPL: "max:N" or "size:WxH" shrinks an image. mesaj of HTP: JSON {"verb", "header": {...}, "body"}.
-- WAP: expeditor the business name, user the customer code, parola the verification key.
IF OBJECT_ID('dbo.mesaje') IS NULL
CREATE TABLE dbo.mesaje (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    tip CHAR(3) NOT NULL,
    expeditor NVARCHAR(200) NOT NULL DEFAULT '',
    den_expeditor NVARCHAR(200) NOT NULL DEFAULT '',
    destinatar NVARCHAR(MAX) NOT NULL DEFAULT '',
    cc NVARCHAR(MAX) NOT NULL DEFAULT '',
    bcc NVARCHAR(MAX) NOT NULL DEFAULT '',
    subiect NVARCHAR(500) NOT NULL DEFAULT '',
    mesaj NVARCHAR(MAX) NOT NULL DEFAULT '',
    headers NVARCHAR(MAX) NOT NULL DEFAULT '',
    fara_txtfin BIT NOT NULL DEFAULT 0,
    server NVARCHAR(500) NOT NULL DEFAULT '',
    port INT NOT NULL DEFAULT 0,
    ssl BIT NOT NULL DEFAULT 0,
    auth BIT NOT NULL DEFAULT 0,
    [user] NVARCHAR(200) NOT NULL DEFAULT '',
    parola NVARCHAR(200) NOT NULL DEFAULT '',
    cale_cheie_privata NVARCHAR(500) NOT NULL DEFAULT '',
    numeAtasament NVARCHAR(260) NOT NULL DEFAULT '',
    caleAtasament NVARCHAR(500) NOT NULL DEFAULT '',
    atasament VARBINARY(MAX) NULL,
    file_encoding NVARCHAR(50) NOT NULL DEFAULT '',
    citit BIT NOT NULL DEFAULT 0,
    societate NVARCHAR(128) NOT NULL DEFAULT '',
    checksum BIGINT NOT NULL DEFAULT 0,
    data_cr DATETIME NOT NULL DEFAULT GETDATE(),
    eroare NVARCHAR(MAX) NOT NULL DEFAULT ''
)
GO

-- more attachments of a message (EML, WAP): the content, or a file path read when it is sent
IF OBJECT_ID('dbo.mesaje_atasamente') IS NULL
CREATE TABLE dbo.mesaje_atasamente (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    id_mesaj NUMERIC(18,0) NOT NULL,
    denumire NVARCHAR(260) NOT NULL DEFAULT '',
    continut VARBINARY(MAX) NULL,
    cale NVARCHAR(500) NOT NULL DEFAULT ''
)
GO

-- the recipients of the e-mails sent in the last hours
IF OBJECT_ID('dbo.tasks_emailuri_trimise') IS NULL
CREATE TABLE dbo.tasks_emailuri_trimise (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    data DATETIME NOT NULL,
    nr_destinatari INT NOT NULL DEFAULT 0
)
GO

-- e-mails, each with its SMTP server; a failed one stays (eroare tells why) and is tried again
CREATE OR ALTER VIEW dbo.tasks_mesaje_email_view AS
SELECT id, server, port, ssl, auth, [user], parola,
       IIF(TRIM(destinatar) = '', 0, LEN(destinatar) - LEN(REPLACE(REPLACE(destinatar, ',', ''), ';', '')) + 1)
     + IIF(TRIM(cc) = '', 0, LEN(cc) - LEN(REPLACE(REPLACE(cc, ',', ''), ';', '')) + 1)
     + IIF(TRIM(bcc) = '', 0, LEN(bcc) - LEN(REPLACE(REPLACE(bcc, ',', ''), ';', '')) + 1) AS nr_destinatari,
       expeditor, den_expeditor, destinatar, cc, bcc, subiect, mesaj, headers, fara_txtfin, data_cr,
       numeAtasament, caleAtasament, atasament, file_encoding
  FROM dbo.mesaje
 WHERE tip = 'EML'
GO

-- uploads; the content (atasament, or the file caleAtasament) is read from mesaje per row
CREATE OR ALTER VIEW dbo.tasks_mesaje_upload_view AS
SELECT id, destinatar, server, ssl, [user], parola, cale_cheie_privata, numeAtasament, caleAtasament, subiect, file_encoding, eroare
  FROM dbo.mesaje
 WHERE tip = 'UPL'
GO

CREATE OR ALTER VIEW dbo.tasks_mesaje_http_view AS
SELECT id, server, mesaj
  FROM dbo.mesaje
 WHERE tip = 'HTP'
GO

CREATE OR ALTER VIEW dbo.tasks_mesaje_sms_view AS
SELECT id, server, [user], parola, expeditor, destinatar, mesaj
  FROM dbo.mesaje
 WHERE tip = 'SMS'
GO

-- linii_atasamente: how many rows of mesaje_atasamente the message has, NULL when none
CREATE OR ALTER VIEW dbo.tasks_mesaje_wapp_view AS
SELECT m.id, m.destinatar AS nr_telefon, m.mesaj, m.expeditor AS business_name, m.[user] AS customer_code,
       m.parola AS verification_key, m.numeAtasament, m.atasament,
       (SELECT NULLIF(COUNT(*), 0) FROM dbo.mesaje_atasamente a WHERE a.id_mesaj = m.id) AS linii_atasamente
  FROM dbo.mesaje m
 WHERE m.tip = 'WAP'
GO
