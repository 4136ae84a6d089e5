CREATE SCHEMA bsUser
GO

CREATE TABLE [bsUser].[Users]
(
    [USERID] nvarchar(50) NOT NULL PRIMARY KEY,
    [PERSID] nvarchar(50) NULL,
    [LOGONNAME] nvarchar(255) NULL,
    [PASSWORD] nvarchar(255) NULL,
    [PARAMETERS] nvarchar(255) NULL,
    [VALIDFROM] nvarchar(8) NULL,
    [VALIDTHRU] nvarchar(8) NULL
)
GO

CREATE TABLE [bsUser].[Clients]
(
    [CLIENTID] nvarchar(50) NOT NULL PRIMARY KEY,
    [NAME] nvarchar(255) NULL
)
GO

CREATE TABLE [bsUser].[DIVISIONPERUSER]
(
    [USERID] nvarchar(50) NOT NULL,
    [CLIENTID] nvarchar(50) NOT NULL
)
GO
