-- Schema that DBUpdater needs in every database it updates: the version tables, their
-- procedures and the first version row.
CREATE TABLE DatabaseVersion (
	DatabaseVersionID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	BuildVersion INT NOT NULL,
	CreatedDate DATETIME NULL
)
GO
CREATE TABLE DatabaseVersionScriptsRun (
	DatabaseVersionScriptsRunID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DatabaseVersionID INT NOT NULL,
	ScriptName NVARCHAR(255) NOT NULL,
	CreatedDate DATETIME NULL DEFAULT GETDATE()
)
GO
CREATE PROCEDURE DatabaseVersionSelect @DatabaseVersionID INT AS
SELECT DatabaseVersionID, BuildVersion, CreatedDate FROM DatabaseVersion WHERE DatabaseVersionID = @DatabaseVersionID;
GO
CREATE PROCEDURE DatabaseVersionSelectAll AS
SELECT DatabaseVersionID, BuildVersion, CreatedDate FROM DatabaseVersion;
GO
CREATE PROCEDURE DatabaseVersionInsert @BuildVersion INT, @CreatedDate DATETIME, @DatabaseVersionID INT OUTPUT AS
INSERT INTO DatabaseVersion (BuildVersion, CreatedDate) VALUES (@BuildVersion, @CreatedDate);
SET @DatabaseVersionID = SCOPE_IDENTITY();
GO
CREATE PROCEDURE DatabaseVersionUpdate @DatabaseVersionID INT, @BuildVersion INT, @CreatedDate DATETIME AS
UPDATE DatabaseVersion SET BuildVersion = @BuildVersion, CreatedDate = @CreatedDate WHERE DatabaseVersionID = @DatabaseVersionID;
GO
CREATE PROCEDURE DatabaseVersionDelete @DatabaseVersionID INT AS
DELETE FROM DatabaseVersion WHERE DatabaseVersionID = @DatabaseVersionID;
GO
CREATE PROCEDURE DatabaseVersionScriptsRunSelect @DatabaseVersionScriptsRunID INT AS
SELECT DatabaseVersionScriptsRunID, DatabaseVersionID, ScriptName, CreatedDate FROM DatabaseVersionScriptsRun WHERE DatabaseVersionScriptsRunID = @DatabaseVersionScriptsRunID;
GO
CREATE PROCEDURE DatabaseVersionScriptsRunSelectAll AS
SELECT DatabaseVersionScriptsRunID, DatabaseVersionID, ScriptName, CreatedDate FROM DatabaseVersionScriptsRun;
GO
CREATE PROCEDURE DatabaseVersionScriptsRun_GetForDatabaseVersion @DatabaseVersionID INT AS
SELECT DatabaseVersionScriptsRunID, DatabaseVersionID, ScriptName, CreatedDate FROM DatabaseVersionScriptsRun WHERE DatabaseVersionID = @DatabaseVersionID;
GO
CREATE PROCEDURE DatabaseVersionScriptsRunInsert @DatabaseVersionID INT, @ScriptName NVARCHAR(255), @DatabaseVersionScriptsRunID INT OUTPUT, @CreatedDate DATETIME OUTPUT AS
INSERT INTO DatabaseVersionScriptsRun (DatabaseVersionID, ScriptName) VALUES (@DatabaseVersionID, @ScriptName);
SET @DatabaseVersionScriptsRunID = SCOPE_IDENTITY();
SELECT @CreatedDate = CreatedDate FROM DatabaseVersionScriptsRun WHERE DatabaseVersionScriptsRunID = @DatabaseVersionScriptsRunID;
GO
CREATE PROCEDURE DatabaseVersionScriptsRunUpdate @DatabaseVersionScriptsRunID INT, @DatabaseVersionID INT, @ScriptName NVARCHAR(255), @CreatedDate DATETIME AS
UPDATE DatabaseVersionScriptsRun SET DatabaseVersionID = @DatabaseVersionID, ScriptName = @ScriptName, CreatedDate = @CreatedDate WHERE DatabaseVersionScriptsRunID = @DatabaseVersionScriptsRunID;
GO
CREATE PROCEDURE DatabaseVersionScriptsRunDelete @DatabaseVersionScriptsRunID INT AS
DELETE FROM DatabaseVersionScriptsRun WHERE DatabaseVersionScriptsRunID = @DatabaseVersionScriptsRunID;
GO
INSERT INTO DatabaseVersion (BuildVersion, CreatedDate) VALUES (1, GETDATE())
GO
