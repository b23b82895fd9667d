-- Seed for the DBUpdaterTest database, run after 004_DBUpdater/sql/DatabaseVersion.sql: the
-- records of the two test scripts already run, the first of them row 101.
SET IDENTITY_INSERT DatabaseVersionScriptsRun ON
GO
INSERT INTO DatabaseVersionScriptsRun (DatabaseVersionScriptsRunID, DatabaseVersionID, ScriptName, CreatedDate) VALUES (101, 1, 'PreviouslyRunUpdate.sql', GETDATE())
GO
INSERT INTO DatabaseVersionScriptsRun (DatabaseVersionScriptsRunID, DatabaseVersionID, ScriptName, CreatedDate) VALUES (102, 1, 'NewUpdate.sql', GETDATE())
GO
SET IDENTITY_INSERT DatabaseVersionScriptsRun OFF
GO
