-- EDI import/export (task type DOC, TaskImportEdi): the xecutive side. The providers themselves live in each
-- company database (societate/14_edi.sql).
USE xecutive
GO

-- the EDI providers a DOC task runs, by their id in the task's (first) company
IF OBJECT_ID('dbo.tasks_edi') IS NULL
CREATE TABLE dbo.tasks_edi (
    id_task INT NOT NULL,
    id_edi INT NOT NULL,
    denumire NVARCHAR(100) NOT NULL DEFAULT '',
    PRIMARY KEY (id_task, id_edi)
)
GO
