-- Backups and the archive folder (BAK: TaskBackup, TaskBackupDigiStorage; AOM: TaskBackupAomei; ARH: TaskOperatiiArhiva):
-- the task settings they read beyond the scheduler's. The company databases' archive rows: arhiva in societate/00_societate.sql.
USE xecutive
GO
-- BAK: salvare_dif = differential backups on top of the task's last full one; mail_cli = also zip the company's
-- XARHIVA folder; parola_zip = the password the cloud backup ("Salvari Nexus Cloud", mail_usr = 1) is encrypted with
IF COL_LENGTH('dbo.tasks', 'salvare_dif') IS NULL ALTER TABLE dbo.tasks ADD salvare_dif BIT NOT NULL DEFAULT 0
GO
IF COL_LENGTH('dbo.tasks', 'mail_cli') IS NULL ALTER TABLE dbo.tasks ADD mail_cli BIT NOT NULL DEFAULT 0
GO
IF COL_LENGTH('dbo.tasks', 'parola_zip') IS NULL ALTER TABLE dbo.tasks ADD parola_zip NVARCHAR(100) NOT NULL DEFAULT ''
GO
-- AOM: the drives to image, "C1,D0,E1" (letter, then 1 = back up)
IF COL_LENGTH('dbo.tasks', 'text') IS NULL ALTER TABLE dbo.tasks ADD text NVARCHAR(MAX) NOT NULL DEFAULT ''
GO
