-- The database schema of SAFSQLServerNET: the tables that the library reads and writes, and the
-- SAF_Log procedure through which WriteLog writes the action log. Batches are separated by GO.
CREATE TABLE SAFUser (ID int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(255) NOT NULL)
GO
CREATE TABLE SAFOption (IDSAFUser int NULL, Category nvarchar(255) NOT NULL, Name nvarchar(255) NOT NULL, OptValue nvarchar(4000) NULL)
GO
CREATE TABLE SAFUserOption (IDSAFUser int NULL, Category nvarchar(255) NOT NULL, Name nvarchar(255) NOT NULL, OptValue nvarchar(4000) NULL)
GO
CREATE TABLE SAFLocks (ID int IDENTITY(1,1) PRIMARY KEY, IDSAFUser int NOT NULL, SAFType nvarchar(255) NOT NULL)
GO
CREATE TABLE SAFLog (UserID int, Action int, Description ntext, SAFType nvarchar(255), RecID int, Name nvarchar(255), DocDate datetime)
GO
CREATE PROCEDURE SAF_Log @UserID int, @Action int, @Description ntext, @SAFType nvarchar(255), @RecID int, @Name nvarchar(255), @DocDate datetime
AS
INSERT INTO SAFLog (UserID, Action, Description, SAFType, RecID, Name, DocDate) VALUES (@UserID, @Action, @Description, @SAFType, @RecID, @Name, @DocDate)
GO
