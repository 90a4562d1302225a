-- The IDRS device database: the tables and columns that RestoreAssetDevices uses, and the
-- procedure AddDevice. Run as `sqlcmd -d IDRS -i sql/IDRS.sql`.
-- AddDevice gets or makes the device type, family and model by name, adds the device (a
-- UniqueIdentifier already there fails) and returns it with the ids of its model, family and type.
CREATE TABLE DeviceTypes (DeviceTypeID int IDENTITY(1,1) PRIMARY KEY, DeviceType nvarchar(50) NOT NULL);
CREATE TABLE Family (FamilyID int IDENTITY(1,1) PRIMARY KEY, Family nvarchar(50) NOT NULL, DeviceTypeID int NOT NULL);
CREATE TABLE Models (ModelID int IDENTITY(1,1) PRIMARY KEY, Model nvarchar(50) NOT NULL, ModelName nvarchar(50) NULL,
    FamilyID int NOT NULL);
CREATE TABLE Devices (DeviceID int IDENTITY(1,1) PRIMARY KEY, UniqueIdentifier nvarchar(50) NOT NULL UNIQUE,
    ModelID int NOT NULL, DeviceName nvarchar(50) NULL);
CREATE TABLE Objects (ObjectID int IDENTITY(1,1) PRIMARY KEY, ObjectName nvarchar(100) NOT NULL, ParentObjectID int NULL,
    Required int NOT NULL);
CREATE TABLE Attributes (AttributeID int IDENTITY(1,1) PRIMARY KEY, ObjectID int NOT NULL, AttributeName nvarchar(100) NOT NULL,
    DataTypeID int NOT NULL, FieldUnique int NOT NULL, Required int NOT NULL);
CREATE TABLE AttributeValues (DeviceID int NOT NULL, AttributeID int NOT NULL, Instance int NOT NULL,
    AttributeValue nvarchar(max) NULL);
CREATE TABLE MacroVisionLicenses (MacroVisionLicenseID int IDENTITY(1,1) PRIMARY KEY, DeviceID int NOT NULL,
    Feature nvarchar(100) NOT NULL, DateBasedVersion nvarchar(50) NULL, ExpirationDate nvarchar(50) NULL, LicenseCount int NULL,
    Options nvarchar(max) NULL, Issuer nvarchar(100) NULL, Notice nvarchar(max) NULL, Hidden int NULL, LogicalDelete int NULL,
    FulfillmentID nvarchar(100) NULL, RecordHash nvarchar(100) NULL);
CREATE TABLE ClientLicenses (DeviceID int NOT NULL, MacroVisionLicenseID int NOT NULL, Count int NULL, AssignedDate datetime NULL,
    LockedCount int NULL, PendingAction nvarchar(50) NULL, RecordHash nvarchar(100) NULL);
CREATE TABLE AssetHistory (HistoryID int NOT NULL PRIMARY KEY, UniqueID nvarchar(50) NOT NULL, ServerTimeStamp datetime NOT NULL,
    AssetMessage nvarchar(max) NULL);
CREATE TABLE Devices2Devices (ParentDeviceID int NOT NULL, ChildDeviceID int NOT NULL);
CREATE TABLE Groups (GroupID int IDENTITY(1,1) PRIMARY KEY, GroupName nvarchar(50) NOT NULL);
CREATE TABLE Groups2Devices (GroupID int NOT NULL, DeviceID int NOT NULL);
CREATE TABLE LicenseFeatureStatistics (Feature nvarchar(100) NOT NULL, Used int NULL);
GO
CREATE PROCEDURE AddDevice @UniqueIdentifier nvarchar(50), @Model nvarchar(50), @Family nvarchar(50),
    @DeviceType nvarchar(50), @ModelName nvarchar(50), @DeviceName nvarchar(50)
AS
INSERT INTO DeviceTypes (DeviceType)
    SELECT @DeviceType WHERE NOT EXISTS (SELECT 1 FROM DeviceTypes WHERE DeviceType = @DeviceType);
INSERT INTO Family (Family, DeviceTypeID)
    SELECT @Family, t.DeviceTypeID FROM DeviceTypes t WHERE t.DeviceType = @DeviceType
    AND NOT EXISTS (SELECT 1 FROM Family f WHERE f.Family = @Family AND f.DeviceTypeID = t.DeviceTypeID);
INSERT INTO Models (Model, ModelName, FamilyID)
    SELECT @Model, COALESCE(@ModelName, @Model), f.FamilyID
    FROM Family f JOIN DeviceTypes t ON t.DeviceTypeID = f.DeviceTypeID WHERE f.Family = @Family AND t.DeviceType = @DeviceType
    AND NOT EXISTS (SELECT 1 FROM Models m WHERE m.Model = @Model AND m.FamilyID = f.FamilyID);
INSERT INTO Devices (UniqueIdentifier, ModelID, DeviceName)
    SELECT @UniqueIdentifier, m.ModelID, @DeviceName
    FROM Models m JOIN Family f ON f.FamilyID = m.FamilyID JOIN DeviceTypes t ON t.DeviceTypeID = f.DeviceTypeID
    WHERE m.Model = @Model AND f.Family = @Family AND t.DeviceType = @DeviceType;
SELECT d.DeviceID, d.UniqueIdentifier, d.DeviceName, m.ModelID, m.Model, m.ModelName, f.FamilyID, f.Family,
    t.DeviceTypeID, t.DeviceType
    FROM Devices d JOIN Models m ON m.ModelID = d.ModelID JOIN Family f ON f.FamilyID = m.FamilyID
    JOIN DeviceTypes t ON t.DeviceTypeID = f.DeviceTypeID
    WHERE d.UniqueIdentifier = @UniqueIdentifier;
GO
