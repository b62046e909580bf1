-- ERP reports (RAP, TaskErpReports): the queue of reports to render, print, archive and e-mail.
-- The company objects these reports and the portal e-mail requests (MPO, TaskPortalEmail) use are in
-- societate/11_rapoarte.sql, run in each company database.
-- Runs on SQL Server and on the stand-in (stubs/SqlServer); re-running is harmless.
IF DB_ID('xecutive') IS NULL CREATE DATABASE xecutive
GO
USE xecutive
GO

-- one row a report; the rows of one id_grup go out in one e-mail (recipients, text and WhatsApp of the
-- group's first row). sesiune: <root><anluna>yyyyMM</anluna></root> sets the working month (else the current
-- one). email '*': the addresses the report finds; an address starting with '#': no generated attachment.
-- id_print: a printer of the company's ecr_disp_print (printed, not e-mailed). sursa: archived with the
-- tip_leg/al_leg/pl_leg/id_leg link ('proc_dosar_contabil': id_leg is the accounting file's journal row).
-- atasamente: more files (comma-separated paths) for the e-mail. The worker deletes each row it handles.
IF OBJECT_ID('dbo.tasks_erpreports') IS NULL
CREATE TABLE dbo.tasks_erpreports (
    id BIGINT IDENTITY(1,1) PRIMARY KEY,
    id_grup UNIQUEIDENTIFIER NOT NULL DEFAULT NEWID(),
    id_soc INT NOT NULL,
    user_cr NVARCHAR(100) NOT NULL DEFAULT '',
    id_rap NUMERIC(18,0) NOT NULL,
    id_rap_sup NUMERIC(18,0) NULL,
    denumire_rap NVARCHAR(200) NOT NULL DEFAULT '',
    format NVARCHAR(20) NOT NULL DEFAULT 'PDF',
    keyvals NVARCHAR(MAX) NOT NULL DEFAULT '',
    sesiune NVARCHAR(MAX) NOT NULL DEFAULT '',
    parametrii NVARCHAR(MAX) NOT NULL DEFAULT '',
    trimite_rap_gol BIT NOT NULL DEFAULT 0,
    email NVARCHAR(MAX) NOT NULL DEFAULT '',
    emailcc NVARCHAR(MAX) NOT NULL DEFAULT '',
    emailbcc NVARCHAR(MAX) NOT NULL DEFAULT '',
    subiect NVARCHAR(255) NOT NULL DEFAULT '',
    txt_mail NVARCHAR(MAX) NOT NULL DEFAULT '',
    cont_client BIT NOT NULL DEFAULT 0,
    atasamente NVARCHAR(MAX) NOT NULL DEFAULT '',
    id_print INT NULL,
    nr_copii INT NULL,
    sursa NVARCHAR(50) NOT NULL DEFAULT '',
    tip_leg NVARCHAR(50) NOT NULL DEFAULT '',
    al_leg INT NOT NULL DEFAULT 0,
    pl_leg SMALLINT NULL,
    id_leg NUMERIC(18,0) NULL,
    checksum BIGINT NOT NULL DEFAULT 0,
    wapp_nr NVARCHAR(50) NOT NULL DEFAULT '',
    wapp_usr NVARCHAR(100) NOT NULL DEFAULT '',
    wapp_exp NVARCHAR(200) NOT NULL DEFAULT '',
    data_cr DATETIME NOT NULL DEFAULT GETDATE()
)
GO

CREATE OR ALTER VIEW dbo.tasks_erpreports_view AS
SELECT e.id, e.id_grup, s.denumire AS denumire_soc, e.user_cr, e.id_rap, e.id_rap_sup, e.denumire_rap, e.format, e.keyvals,
       e.sesiune, e.parametrii, e.trimite_rap_gol, e.email, e.emailcc, e.emailbcc, e.subiect, e.txt_mail, e.cont_client,
       e.atasamente, e.id_print, e.nr_copii, e.sursa, e.tip_leg, e.al_leg, e.pl_leg, e.id_leg, e.checksum,
       e.wapp_nr, e.wapp_usr, e.wapp_exp, e.data_cr
  FROM dbo.tasks_erpreports e
 INNER JOIN dbo.societati s ON s.id = e.id_soc
GO
