-- Price-check terminals (SCN, TaskScanareCodBare): the task's settings are JSON in tasks.bag, e.g.
-- {"pl_gest": 1, "id_gest": 10} (the gest whose prices are shown); its port is the task's nr_salvari.
USE xecutive
GO
IF COL_LENGTH('dbo.tasks', 'bag') IS NULL
    ALTER TABLE dbo.tasks ADD bag NVARCHAR(MAX) NOT NULL DEFAULT ''
GO
