-- The xecutive database: the objects PelreRex's scheduler (TaskManager), TaskInfo, TaskMain, Utile and Sql
-- use, and the queue views the permanent workers poll (empty here; each job group's script fills them in).
-- Runs on SQL Server and on the stand-in (stubs/SqlServer), which runs these files at start; re-running is harmless.
IF DB_ID('xecutive') IS NULL CREATE DATABASE xecutive
GO
USE xecutive
GO

-- schedules: a cron expression (Cronos, 5 fields) and the window in which the task may start
IF OBJECT_ID('dbo.tasks_schedule') IS NULL
CREATE TABLE dbo.tasks_schedule (
    id INT IDENTITY(1,1) PRIMARY KEY,
    name NVARCHAR(100) NOT NULL,
    cronos_expr NVARCHAR(100) NULL,
    start_datetime DATETIME NULL,
    end_datetime DATETIME NULL
)
GO

-- tasks: one row per scheduled task; status > 0 while it runs; last_run_date (start_run_date for MDB) is the
-- reference for its next cron occurrence
IF OBJECT_ID('dbo.tasks') IS NULL
CREATE TABLE dbo.tasks (
    id INT IDENTITY(1,1) PRIMARY KEY,
    uid UNIQUEIDENTIFIER NOT NULL DEFAULT NEWID(),
    name NVARCHAR(100) NOT NULL,
    type CHAR(3) NOT NULL,
    enabled BIT NOT NULL DEFAULT 1,
    permanent BIT NOT NULL DEFAULT 0,
    schedule_id INT NULL,
    status TINYINT NOT NULL DEFAULT 0,
    start_run_date DATETIME NULL,
    last_run_date DATETIME NULL,
    dir_salvari NVARCHAR(260) NOT NULL DEFAULT '',
    nr_salvari INT NOT NULL DEFAULT 0,
    nr_zile INT NOT NULL DEFAULT 0,
    login NVARCHAR(100) NOT NULL DEFAULT '',
    parola NVARCHAR(100) NOT NULL DEFAULT '',
    inchide_calc BIT NOT NULL DEFAULT 0,
    mentenanta_bd BIT NOT NULL DEFAULT 0,
    timeout INT NOT NULL DEFAULT 0,
    replicare_email BIT NOT NULL DEFAULT 0,
    nivel_log TINYINT NOT NULL DEFAULT 0,
    id_leg NUMERIC(18,0) NULL,
    mail_usr BIT NOT NULL DEFAULT 0,
    cod_licenta NVARCHAR(50) NULL
)
GO

CREATE OR ALTER VIEW dbo.tasks_view AS
SELECT t.id, t.uid, t.name, t.type, t.enabled, t.permanent, t.schedule_id, t.status, t.start_run_date, t.last_run_date,
       t.dir_salvari, t.nr_salvari, t.nr_zile, t.login, t.parola, t.inchide_calc, t.mentenanta_bd, t.timeout,
       t.replicare_email, t.nivel_log, t.id_leg, t.mail_usr,
       s.cronos_expr, s.start_datetime, s.end_datetime, ISNULL(s.name, '') AS schedule_name
  FROM dbo.tasks t
  LEFT JOIN dbo.tasks_schedule s ON s.id = t.schedule_id
GO

-- companies: one database each; versiune must match fVersiune() and updating be 0 for their tasks to run
IF OBJECT_ID('dbo.societati') IS NULL
CREATE TABLE dbo.societati (
    id INT IDENTITY(1,1) PRIMARY KEY,
    denumire NVARCHAR(128) NOT NULL,
    db_guid UNIQUEIDENTIFIER NOT NULL DEFAULT NEWID(),
    updating BIT NOT NULL DEFAULT 0,
    versiune INT NOT NULL DEFAULT 1
)
GO

IF OBJECT_ID('dbo.tasks_societati') IS NULL
CREATE TABLE dbo.tasks_societati (
    id_task INT NOT NULL,
    id_soc INT NOT NULL,
    PRIMARY KEY (id_task, id_soc)
)
GO

CREATE OR ALTER VIEW dbo.tasks_societati_view AS
SELECT ts.id_task, ts.id_soc, s.denumire
  FROM dbo.tasks_societati ts
 INNER JOIN dbo.societati s ON s.id = ts.id_soc
GO

-- the version of the xecutive objects
CREATE OR ALTER FUNCTION dbo.fVersiune() RETURNS TABLE AS RETURN (SELECT 1 AS versiune)
GO

-- settings: usr_id 0 holds the ones for all users (CommTimeout: the command timeout in seconds)
IF OBJECT_ID('dbo.setari') IS NULL
CREATE TABLE dbo.setari (
    usr_id INT NOT NULL DEFAULT 0,
    par NVARCHAR(50) NOT NULL,
    [set] NVARCHAR(MAX) NULL,
    PRIMARY KEY (usr_id, par)
)
GO

-- the activation code of the installation (empty: no licence, the patch and upload workers wait)
IF OBJECT_ID('dbo.codact') IS NULL
CREATE TABLE dbo.codact (id INT NOT NULL DEFAULT 1 PRIMARY KEY, cod NVARCHAR(100) NULL)
GO

IF OBJECT_ID('dbo.log_operare') IS NULL
CREATE TABLE dbo.log_operare (
    id BIGINT IDENTITY(1,1) PRIMARY KEY,
    data DATETIME NOT NULL DEFAULT GETDATE(),
    modul NVARCHAR(100) NOT NULL DEFAULT '',
    operatie NVARCHAR(200) NOT NULL DEFAULT '',
    detalii NVARCHAR(MAX) NULL,
    societate NVARCHAR(128) NOT NULL DEFAULT ''
)
GO

-- the message queue (mesaje, mesaje_atasamente) and the views its workers poll: 09_mesaje.sql
-- the report queue (tasks_erpreports and its view): 11_rapoarte.sql

-- note collection (COL): a company is queued when data_start is set; the worker clears it when done
IF OBJECT_ID('dbo.tasks_colectare_nc') IS NULL
CREATE TABLE dbo.tasks_colectare_nc (id_soc INT NOT NULL PRIMARY KEY, data_start DATETIME NULL)
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_colectare_nc_get @mesaj VARCHAR(MAX) OUTPUT AS
BEGIN
    SET NOCOUNT ON
    SET @mesaj = ''
    SELECT c.id_soc, s.denumire AS den_societate
      FROM dbo.tasks_colectare_nc c
     INNER JOIN dbo.societati s ON s.id = c.id_soc
     WHERE c.data_start IS NOT NULL
END
GO

-- accounting files (DOS, TRA, DEF, DEP): the applications installed and the companies' files
IF OBJECT_ID('dbo.nomtip0') IS NULL
CREATE TABLE dbo.nomtip0 (id_app INT NOT NULL PRIMARY KEY)
GO
IF OBJECT_ID('dbo.dosare_contabile') IS NULL
CREATE TABLE dbo.dosare_contabile (
    id INT IDENTITY(1,1) PRIMARY KEY,
    db_guid UNIQUEIDENTIFIER NOT NULL,
    valid BIT NOT NULL DEFAULT 1,
    activ BIT NOT NULL DEFAULT 1,
    deprocesat BIT NOT NULL DEFAULT 0,
    -- DOS, TRA, DEF, DET (13_dosare_emag.sql): the file's CIF (and VAT CIF, 0 = none), the users whose tokens
    -- (utilizatori) it uses, test or production service, automatic sending and downloading, the minutes
    -- between downloads, the last downloads (data_ult_desc_efact_modif: set by hand, kept once), and a
    -- folder that also keeps each downloaded message
    cif NVARCHAR(20) NOT NULL DEFAULT '',
    cif_tva NUMERIC(18,0) NOT NULL DEFAULT 0,
    utilizator_e_factura NVARCHAR(100) NOT NULL DEFAULT '',
    utilizator_e_transport NVARCHAR(100) NOT NULL DEFAULT '',
    e_fact_testare BIT NOT NULL DEFAULT 0,
    e_transp_testare BIT NOT NULL DEFAULT 0,
    trim_auto_efact BIT NOT NULL DEFAULT 0,
    trim_auto_etransp BIT NOT NULL DEFAULT 0,
    desc_auto_efact BIT NOT NULL DEFAULT 0,
    desc_auto_etransp BIT NOT NULL DEFAULT 0,
    min_desc_efact INT NOT NULL DEFAULT 60,
    min_desc_etransp INT NOT NULL DEFAULT 60,
    data_ult_desc_efact DATETIME NULL,
    data_ult_desc_efact_cui_tva DATETIME NULL,
    data_ult_desc_efact_modif BIT NOT NULL DEFAULT 0,
    ult_desc_etransp DATE NULL,
    storage NVARCHAR(500) NOT NULL DEFAULT ''
)
GO

-- archive operations (ARH)
IF OBJECT_ID('dbo.tasks_arhiva') IS NULL
CREATE TABLE dbo.tasks_arhiva (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    operatie NVARCHAR(50) NOT NULL,
    den_soc NVARCHAR(128) NOT NULL,
    id_arh BIGINT NULL,
    tip_leg NVARCHAR(50) NULL,
    den_soc_noua NVARCHAR(128) NULL
)
GO
