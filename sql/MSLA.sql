-- The catalogue's schema (the database that mstrConnection names): its tables and the three
-- procedures that the Auto Load dialog calls, each returning the new row's id.
CREATE TABLE MSLA_Server (
    MSLA_Server_Id int IDENTITY(1, 1) PRIMARY KEY,
    Server_Name nvarchar(100) NOT NULL,
    Server_Notes nvarchar(max) NULL
);
CREATE TABLE MSLA_Database (
    MSLA_Database_Id int IDENTITY(1, 1) PRIMARY KEY,
    MSLA_Server_Id int NOT NULL REFERENCES MSLA_Server (MSLA_Server_Id),
    Database_Name nvarchar(128) NOT NULL,
    Database_Notes nvarchar(max) NULL
);
CREATE TABLE MSLA_Account (
    MSLA_Account_Id int IDENTITY(1, 1) PRIMARY KEY,
    MSLA_Database_Id int NOT NULL REFERENCES MSLA_Database (MSLA_Database_Id),
    Account_Type nvarchar(50) NOT NULL,
    Login_Id nvarchar(128) NOT NULL,
    Password nvarchar(max) NULL,
    Account_Notes nvarchar(max) NULL
);
GO
CREATE PROCEDURE usp_MSLA_Ins_Server @Server_Name nvarchar(100), @Server_Notes nvarchar(max)
AS
INSERT INTO MSLA_Server (Server_Name, Server_Notes) VALUES (@Server_Name, @Server_Notes);
SELECT CAST(SCOPE_IDENTITY() AS int) AS MSLA_Server_Id;
GO
CREATE PROCEDURE usp_MSLA_Ins_Database @MSLA_Server_Id int, @Database_Name nvarchar(128), @Database_Notes nvarchar(max)
AS
INSERT INTO MSLA_Database (MSLA_Server_Id, Database_Name, Database_Notes) VALUES (@MSLA_Server_Id, @Database_Name, @Database_Notes);
SELECT CAST(SCOPE_IDENTITY() AS int) AS MSLA_Database_Id;
GO
CREATE PROCEDURE usp_MSLA_Ins_Account @MSLA_Database_Id int, @Account_Type nvarchar(50), @Login_Id nvarchar(128), @Password nvarchar(max), @Account_Notes nvarchar(max)
AS
INSERT INTO MSLA_Account (MSLA_Database_Id, Account_Type, Login_Id, Password, Account_Notes) VALUES (@MSLA_Database_Id, @Account_Type, @Login_Id, @Password, @Account_Notes);
SELECT CAST(SCOPE_IDENTITY() AS int) AS MSLA_Account_Id;
GO
