/*
 * Repopulates the device tables of the IDRS catalog on a SQL Server instance named on the command
 * line, either from the asset history table or from semicolon-delimited backup files, and then
 * restores license assignments. Main opens one integrated-security connection into the static
 * sqlConn, which the helpers share, then reads a version file to pick a path. The rebuild path
 * first rewrites DevInfo-rooted history messages to Event roots and optionally clears the device
 * tables. It then parses the newest XML message per device into a tree of devices, objects and
 * attributes, which WriteDeviceToIdrs and SaveObjectToDB store. The file path resolves each row
 * through chained lookup-or-insert helpers, from device type down to attribute value, and static
 * counters raised by the helpers are printed at the end.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;
using System.Xml.Xsl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace RestoreAssetDevices
{
    /// <summary>
    /// All state is static: one connection and the insert counters, so the helpers rely on Main
    /// having opened sqlConn before any of them is called.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Opened once in Main and used by every method without a connection parameter; the methods
        /// that take one receive this same object from Main.
        /// </summary>
        private static System.Data.SqlClient.SqlConnection sqlConn;
        /// <summary>
        /// Raised both by getDeviceId for file-restored devices and by WriteDeviceToIdrs once the
        /// AddDevice procedure call succeeds, so it counts devices from either path.
        /// </summary>
        private static int g_iDevicesAdded;
        private static int g_iObjectsAdded;
        private static int g_iAttributesAdded;
        private static int g_iValuesAdded;
        /// <summary>
        /// Counts rows rewritten by AddAttributeValue when a value for the same device, attribute
        /// and instance already existed; g_iValuesAdded counts the new inserts.
        /// </summary>
        private static int g_iValuesUpdated;
        /// <summary>
        /// Counts AddClientLicense calls; getLicenseID inserts into the license table without
        /// touching any counter.
        /// </summary>
        private static int g_iLicensesAdded;
        private static int g_iFamilysAdded;
        private static int g_iModelsAdded;
        private static int g_iDeviceTypesAdded;

        /// <summary>
        /// Returns the id for a device type name, inserting the row first when the select finds
        /// none. The same select is run again after the insert to read back the id the database
        /// assigned, and the counter rises only when the insert reports exactly one row. Returns -1
        /// when the insert affects another number of rows or the second select still finds nothing;
        /// Main skips the line on -1.
        /// </summary>
        private static int getDeviceType(string devType)
        {
            SqlCommand checkDevType = new SqlCommand("SELECT DeviceTypeId FROM DeviceTypes WHERE DeviceType = @devtype", sqlConn);
            checkDevType.Parameters.AddWithValue("@devtype", devType);

            // ExecuteScalar yields null when no row matches, which is the signal to insert.
            object id = checkDevType.ExecuteScalar();
            if(id != null)
                return (int) id;

            SqlCommand addDevType = new SqlCommand("INSERT INTO DeviceTypes (DeviceType) VALUES (@devtype)", sqlConn);
            addDevType.Parameters.AddWithValue("@devtype", devType);
            if(addDevType.ExecuteNonQuery() != 1)
                return -1;
            ++g_iDeviceTypesAdded;
            id = checkDevType.ExecuteScalar();
            if(id != null)
                return (int) id;

            return -1;
        }

        /// <summary>
        /// Same select-then-insert pattern as getDeviceType, but a family is keyed by both its name
        /// and its device type id, so one family name under two types gives two rows.
        /// </summary>
        private static int getFamily(string family, int deviceType)
        {
            SqlCommand checkFam = new SqlCommand("SELECT FamilyID FROM Family WHERE DeviceTypeID = @devtype and Family = @family", sqlConn);
            checkFam.Parameters.AddWithValue("@devtype", deviceType);
            checkFam.Parameters.AddWithValue("@family", family);
            
            object fam = checkFam.ExecuteScalar();
            if(fam != null)
                return (int) fam;

            SqlCommand addFam = new SqlCommand("INSERT INTO Family (Family, DeviceTypeID) VALUES (@family, @devtype)", sqlConn);
            addFam.Parameters.AddWithValue("@devtype", deviceType);
            addFam.Parameters.AddWithValue("@family", family);
            if(addFam.ExecuteNonQuery() != 1)
                return -1;
            ++g_iFamilysAdded;
            fam = checkFam.ExecuteScalar();
            if(fam != null)
                return (int) fam;

            return -1;
        }

        /// <summary>
        /// Models are keyed by name within a family id. On insert the model string fills both Model
        /// and ModelName, so a restored model's display name equals its key.
        /// </summary>
        private static int getModelId(string model, int family)
        {
            SqlCommand checkModel = new SqlCommand("SELECT ModelId FROM Models WHERE Model = @model AND FamilyID=@family", sqlConn);
            checkModel.Parameters.AddWithValue("@model", model);
            checkModel.Parameters.AddWithValue("@family", family);
            object mod = checkModel.ExecuteScalar();
            if(mod != null)
                return (int) mod;

            SqlCommand addModel = new SqlCommand("INSERT INTO Models (Model, ModelName, FamilyID) VALUES (@model, @model, @family)", sqlConn);
            addModel.Parameters.AddWithValue("@model", model);
            addModel.Parameters.AddWithValue("@family", family);
            if(addModel.ExecuteNonQuery() != 1)
                return -1;
            ++g_iModelsAdded;
            mod = checkModel.ExecuteScalar();
            if(mod != null)
                return (int) mod;
            return -1;
        }

        /// <summary>
        /// Looks a device up by its unique identifier alone; name and model are used only when it
        /// must be inserted. An identifier already present returns its existing id whatever name or
        /// model is passed.
        /// </summary>
        private static int getDeviceId(string uniqueIdentifier, string deviceName, int model)
        {
            SqlCommand checkDevice = new SqlCommand("SELECT DeviceID FROM Devices WHERE UniqueIdentifier=@unique", sqlConn);
            checkDevice.Parameters.AddWithValue("@unique", uniqueIdentifier);
            object id = checkDevice.ExecuteScalar();
            if(id != null)
                return (int) id;

            // The text NULL in the backup file stands for no name; it and an empty or null name
            // are all stored as a database NULL below.
            if(deviceName == "NULL")
                deviceName = "";

            SqlCommand addDevice = new SqlCommand("INSERT INTO Devices (UniqueIdentifier, ModelID, DeviceName) VALUES (@unique, @model,@name)", sqlConn);
            addDevice.Parameters.AddWithValue("@unique", uniqueIdentifier);
            addDevice.Parameters.AddWithValue("@model", model);
            if(String.IsNullOrEmpty(deviceName))
                addDevice.Parameters.AddWithValue("@name", DBNull.Value);
            else
                addDevice.Parameters.AddWithValue("@name", deviceName);
            
            if(addDevice.ExecuteNonQuery() != 1)
                return -1;
            ++g_iDevicesAdded;
            id = checkDevice.ExecuteScalar();
            if(id != null)
                return (int) id;
            return -1;
        }

        /// <summary>
        /// Resolves an object by name under a pipe-delimited parent path, creating any missing
        /// ancestor and the object itself. For example, name Cell with hierarchy Power|Battery|
        /// splits into Power, Battery and an empty tail; Power is found or inserted with a NULL
        /// parent, Battery under Power's id, then Cell under Battery's id. An object name of NULL,
        /// or a non-empty hierarchy without a pipe such as Power, returns -1; an empty, NULL or
        /// lone-pipe hierarchy makes the object a root.
        /// </summary>
        private static int getObjectID(string objectName, string ObjectHierarchy)
        {
            // Holds the id of the last path element resolved; it stays 0 until the first element
            // is found.
            int ParentId = 0;
            if(objectName == "NULL")
                return -1;
            // A lone pipe means no parent, so it is folded into the empty case handled below.
            if(ObjectHierarchy == "|")
                ObjectHierarchy = "";
            SqlCommand checkObject = null;
            object id = null;

            if(ObjectHierarchy != "NULL" && !String.IsNullOrEmpty(ObjectHierarchy))
            {
                // Object hierarchy must be specified
                if(!ObjectHierarchy.Contains("|"))
                    return -1;

                // Split out hierarchy items
                string[] HierarchyItems = ObjectHierarchy.Split(new char[] {'|'});

                // The first path element is a root and must be matched with IS NULL, because an
                // equality test against a parent id cannot match a NULL column.
                bool isFirst = true;

                foreach(string strItem in HierarchyItems)
                {
                    // check for no more hierarchy items
                    if(String.IsNullOrEmpty(strItem))
                        break;

                    // Selects the element and, if it is absent, inserts it and loops to select
                    // again, so the loop exits only holding the id of an existing row.
                    while(true)
                    {
                        if(!isFirst)
                        {
                            checkObject = new SqlCommand("SELECT ObjectID FROM Objects WHERE (ObjectName=@name) and (ParentObjectID=@parentID)", sqlConn);
                            checkObject.Parameters.AddWithValue("@name", strItem);
                            checkObject.Parameters.AddWithValue("@parentID", ParentId);
                        }
                        else
                        {
                            checkObject = new SqlCommand("SELECT ObjectID FROM Objects WHERE (ObjectName=@name) and (ParentObjectID is NULL)", sqlConn);
                            checkObject.Parameters.AddWithValue("@name", strItem);
                        }
                        id = checkObject.ExecuteScalar();
                        if(id != null)
                        {
                            break;
                        }
                        checkObject = new SqlCommand("INSERT into Objects (ObjectName,ParentObjectID,Required) VALUES (@name, @parentID, 0)", sqlConn);
                        checkObject.Parameters.AddWithValue("@name", strItem);
                        // ParentId is 0 only for the first element, whose insert gets a NULL
                        // parent to match the root select above.
                        if(ParentId > 0)
                        {
                            checkObject.Parameters.AddWithValue("@parentID", ParentId);
                        }
                        else
                        {
                            checkObject.Parameters.AddWithValue("@parentID", DBNull.Value);
                        }
                        if(checkObject.ExecuteNonQuery() != 1)
                        {
                            return -1;
                        }

                        ++g_iObjectsAdded;
                    }
                    //   we found the object
                    ParentId = (int) id;
                    // From here on each element is searched under the id just resolved.
                    isFirst = false;
                } 
            }

            // The object itself is a root when there is no path; otherwise it is looked up under
            // the last path element's id.
            if(ObjectHierarchy == "NULL" || String.IsNullOrEmpty(ObjectHierarchy))
            {
                checkObject = new SqlCommand("SELECT ObjectID FROM Objects WHERE (ObjectName=@name) and (ParentObjectID is NULL)", sqlConn);
                checkObject.Parameters.AddWithValue("@name", objectName);
            }
            else
            {
                checkObject = new SqlCommand("SELECT ObjectID FROM Objects WHERE (ObjectName=@name) and (ParentObjectID = @parentID)", sqlConn);
                checkObject.Parameters.AddWithValue("@name", objectName);
                checkObject.Parameters.AddWithValue("@parentID", ParentId);
            }
            id = checkObject.ExecuteScalar();
            if(id != null)
                return (int) id;

            SqlCommand addObject = new SqlCommand("INSERT INTO Objects (ObjectName,ParentObjectID,Required) VALUES (@name, @parentID, 0)", sqlConn);
            addObject.Parameters.AddWithValue("@name", objectName);

            if(ObjectHierarchy == "NULL" || String.IsNullOrEmpty(ObjectHierarchy))
            {
                addObject.Parameters.AddWithValue("@parentID", DBNull.Value);
            }
            else
            {
                addObject.Parameters.AddWithValue("@parentID", ParentId);
            }

            if(addObject.ExecuteNonQuery() != 1)
                return -1;
            ++g_iObjectsAdded;
            // checkObject still holds the object's own select with its parameters, so rerunning it
            // reads back the new id.
            id = checkObject.ExecuteScalar();
            if(id != null)
                return (int) id;
            return -1;
        }

        /// <summary>
        /// Attributes are keyed by name within an object id. A new attribute is inserted with fixed
        /// constants for DataTypeID, FieldUnique and Required; only the name and object id come
        /// from the caller.
        /// </summary>
        private static int getAttributeID(string attributeName, int objectID)
        {
            SqlCommand checkAttribute = new SqlCommand("SELECT AttributeID FROM Attributes WHERE AttributeName=@name AND ObjectID=@id", sqlConn);
            checkAttribute.Parameters.AddWithValue("@name", attributeName);
            checkAttribute.Parameters.AddWithValue("@id", objectID);
            object id = checkAttribute.ExecuteScalar();
            if(id != null)
                return (int) id;

            SqlCommand addAttribute = new SqlCommand("INSERT INTO Attributes (ObjectID, AttributeName, DataTypeID, FieldUnique, Required) " +
            "VALUES (@id, @name, 1, 0, 0)", sqlConn);
            addAttribute.Parameters.AddWithValue("@id", objectID);
            addAttribute.Parameters.AddWithValue("@name", attributeName);
            if(addAttribute.ExecuteNonQuery() != 1)
                return -1;
            ++g_iAttributesAdded;
            id = checkAttribute.ExecuteScalar();
            if(id != null)
                return (int) id;
            return -1;
        }
        /// <summary>
        /// Finds a license row by feature, date-based version and expiration text, inserting one
        /// with the remaining fields when absent. The inserted DeviceID is the constant 1 rather
        /// than a field from the file, and no counter is raised here; AddClientLicense later links
        /// the license to a device.
        /// </summary>
        private static int getLicenseID(string Feature, string DateBasedVersion, string ExpirationDate, int LicenseCount, 
            string Options, string Issuer, string Notice, int Hidden, int LogicalDelete, string FullfillmentID, string RecordHash)
        {
            SqlCommand checkLicense = new SqlCommand("SELECT MacroVisionLicenseID FROM MacrovisionLicenses WHERE Feature=@feature AND DateBasedVersion=@dbv AND ExpirationDate=@expiration", sqlConn);
            checkLicense.Parameters.AddWithValue("@feature", Feature);
            checkLicense.Parameters.AddWithValue("@dbv", DateBasedVersion);
            checkLicense.Parameters.AddWithValue("@expiration", ExpirationDate);
            object id = checkLicense.ExecuteScalar();
            if(id != null)
                return (int) id;

            SqlCommand addLicense = new SqlCommand("INSERT INTO MacroVisionLicenses (DeviceID, Feature, DateBasedVersion, ExpirationDate, LicenseCount, Options, Issuer, Notice, Hidden, LogicalDelete, FulfillmentID, RecordHash)\r\n                VALUES (1, @feature, @dbv, @expiration, @count, @options, @issuer, @notice, @hidden, @logicaldelete, @fullfillment, @recordhash)", sqlConn);
            addLicense.Parameters.AddWithValue("@feature", Feature);
            addLicense.Parameters.AddWithValue("@dbv", DateBasedVersion);
            addLicense.Parameters.AddWithValue("@expiration", ExpirationDate);
            addLicense.Parameters.AddWithValue("@count", LicenseCount);
            addLicense.Parameters.AddWithValue("@options", Options);
            addLicense.Parameters.AddWithValue("@issuer", Issuer);
            addLicense.Parameters.AddWithValue("@notice", Notice);
            addLicense.Parameters.AddWithValue("@hidden", Hidden);
            addLicense.Parameters.AddWithValue("@logicaldelete", LogicalDelete);
            addLicense.Parameters.AddWithValue("@fullfillment", FullfillmentID);
            addLicense.Parameters.AddWithValue("@recordhash", RecordHash);
            if(addLicense.ExecuteNonQuery() != 1)
                return -1;
            id = checkLicense.ExecuteScalar();
            if(id != null)
                return (int) id;
            return -1;
        }
        
        /// <summary>
        /// Upserts a value keyed by device, attribute and instance: a positive count updates the
        /// existing row and logs it, otherwise a row is inserted. The row counts returned by
        /// ExecuteNonQuery are not checked, so each branch raises its counter on every call.
        /// </summary>
        private static void AddAttributeValue(int deviceID, int instance, int attributeID, string attributeValue)
        {
            SqlCommand checkValue = new SqlCommand("SELECT COUNT(*) FROM AttributeValues WHERE DeviceID=@devid AND AttributeID=@attid AND Instance=@instance", sqlConn);
            checkValue.Parameters.AddWithValue("@devid", deviceID);
            checkValue.Parameters.AddWithValue("@instance", instance);
            checkValue.Parameters.AddWithValue("@attid", attributeID);
            object count = checkValue.ExecuteScalar();
            // COUNT(*) always returns one row, so the null test only guards the cast; the count
            // decides between update and insert.
            if(count != null && (int)count > 0)
            {
                Console.WriteLine("Updating Value DeviceID - " + deviceID + " Attrid - " + attributeID + " value - " + attributeValue);
                // Update value
                SqlCommand updateValue = new SqlCommand("Update AttributeValues Set AttributeValue=@value where DeviceID=@devid and AttributeID=@attid and Instance=@instance", sqlConn);
                updateValue.Parameters.AddWithValue("@devid", deviceID);
                updateValue.Parameters.AddWithValue("@instance", instance);
                updateValue.Parameters.AddWithValue("@attid", attributeID);
                updateValue.Parameters.AddWithValue("@value", attributeValue);
                updateValue.ExecuteNonQuery();
                ++g_iValuesUpdated;
            }
            else
            {
                SqlCommand addValue = new SqlCommand("INSERT INTO AttributeValues (DeviceID, Instance, AttributeID, AttributeValue) VALUES (@devid, @instance, @attid, @value)", sqlConn);
                addValue.Parameters.AddWithValue("@devid", deviceID);
                addValue.Parameters.AddWithValue("@instance", instance);
                addValue.Parameters.AddWithValue("@attid", attributeID);
                addValue.Parameters.AddWithValue("@value", attributeValue);
                addValue.ExecuteNonQuery();
                ++g_iValuesAdded;
            }
        }

        /// <summary>
        /// Inserts one assignment row with no prior lookup. An exception from the insert reaches
        /// Main's per-line catch before the counter is raised.
        /// </summary>
        private static void AddClientLicense(int deviceID, int licenseID, int count, DateTime assignedDate, int lockedLicense, string pendingAction, string recordHash)
        {
            SqlCommand addLicense = new SqlCommand("INSERT INTO ClientLicenses (DeviceID, MacroVisionLicenseID, Count, AssignedDate, LockedCount, PendingAction, RecordHash) \r\n                VALUES (@devid, @licenseid, @count, @assigned, @locked, @pending, @hash)", sqlConn);
            addLicense.Parameters.AddWithValue("@devid", deviceID);
            addLicense.Parameters.AddWithValue("@licenseid", licenseID);
            addLicense.Parameters.AddWithValue("@count", count);
            addLicense.Parameters.AddWithValue("@assigned", assignedDate);
            addLicense.Parameters.AddWithValue("@locked", lockedLicense);
            addLicense.Parameters.AddWithValue("@pending", pendingAction);
            addLicense.Parameters.AddWithValue("@hash", recordHash);

            addLicense.ExecuteNonQuery();
            ++g_iLicensesAdded;
        }

        // Check for device family info stored in SystemMonitor DB
        private static string GetFamilyFromConsoleDB(string uniqueIdentifier)
        {
            // Need to account for the DB not being there or device not found
           
            try
            {
                // UniqueID is converted to varchar(50) so it compares with the string parameter;
                // the three-part name reaches another database on the same server through this
                // connection.
                SqlCommand findFamily = new SqlCommand("SELECT UidFamily FROM SystemMonitor..NetworkDevices WHERE convert(varchar(50),UniqueID)=@uid", sqlConn);
                findFamily.Parameters.AddWithValue("@uid", uniqueIdentifier);
                object retVal = findFamily.ExecuteScalar();
                // No matching device gives null, which makes Main fall back to the family field
                // from the backup file.
                if(retVal != null)
                    return (string) retVal;
                else
                    return null;
            }
            catch(SqlException)
            {
                // A missing database or table raises SqlException, which is treated the same as a
                // device not found.
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetFamilyFromConsoleDB but returning the Name column; RebuildAssetDevices
        /// uses it when the XML gave no device name.
        /// </summary>
        private static string GetNameFromConsoleDB(string uniqueIdentifier)
        {
            // Need to account for the DB not being there or device not found
            try
            {
                SqlCommand findName = new SqlCommand("SELECT Name FROM SystemMonitor..NetworkDevices WHERE convert(varchar(50),UniqueID)=@uid", sqlConn);
                findName.Parameters.AddWithValue("@uid", uniqueIdentifier);
                object retVal = findName.ExecuteScalar();
                if(retVal != null)
                    return (string) retVal;
                else
                    return null;
            }
            catch(SqlException)
            {
                return null;
            }
        }

        // return 0 if versions match, nonzero if not
        private static int CheckDBVersion(SqlConnection sqlConn, string name, string version)
        {
            try
            {
                // The version file is looked for in the TEMP\SSDBBackup folder under %SystemRoot%;
                // without it the method falls through to -1.
                if(File.Exists(Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\IdrsDatabaseVersion.txt")))
                {
                    // Read in the info
                    using (StreamReader sr = new StreamReader(Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\IdrsDatabaseVersion.txt")))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Lines are expected as name,version; lines without a comma are
                            // skipped.
                            if(!string.IsNullOrEmpty(line) && line.Contains(","))
                            {
                                string [] dbvers = line.Split(new char[] {','});
                                // should be two entries ie. DeviceDB,3.40
                                if(dbvers[0].ToUpper().CompareTo(name) == 0)
                                {
                                    // Versions are compared as strings, not numbers: a line
                                    // IDRS,3.30 gives a negative result against 3.40, which sends
                                    // Main down the rebuild path, while IDRS,3.40 gives 0. Only
                                    // the file's field is upper-cased, so the name argument must
                                    // already be upper case to match.
                                    return dbvers[1].CompareTo(version);
                                }
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Console.WriteLine(ex.ToString());
                // Main treats -2 like any other negative result.
                return -2;
            }

            // -1 means no file or no line for this name, and Main treats that as a version
            // mismatch too.
            return -1;
        }

        /// <summary>
        /// Creates the device through the AddDevice stored procedure and reads its ids from the
        /// first result row, taking columns 0, 3, 6 and 8 as device, model, family and device type
        /// ids. Any exception from the call is reported as a duplicate and the device is skipped
        /// with none of its objects saved. Objects are saved only after the ids are read, because
        /// SaveObjectToDB stores values under m_DeviceID.
        /// </summary>
        private static void WriteDeviceToIdrs(SqlConnection sqlConn, IDRS_Device Dev)
        {
            // The fifth procedure argument is passed as a literal NULL.
            SqlCommand addDevice = new SqlCommand("exec AddDevice @uid, @model, @family, @type, NULL, @deviceName", sqlConn);
            addDevice.Parameters.AddWithValue("@uid", Dev.m_UniqueIdentifier);
            addDevice.Parameters.AddWithValue("@model", Dev.m_Model);
            addDevice.Parameters.AddWithValue("@family", Dev.m_Family);
            addDevice.Parameters.AddWithValue("@type", Dev.m_DeviceType);
            if(string.IsNullOrEmpty(Dev.m_Name))
                addDevice.Parameters.AddWithValue("@deviceName", DBNull.Value);
            else
                addDevice.Parameters.AddWithValue("@deviceName", Dev.m_Name);
            DataTable devResult = new DataTable("Attributes");
            SqlDataReader addDevResult = null;
            try
            {
                addDevResult = addDevice.ExecuteReader();
            }
            catch
            {
                Console.WriteLine("**** Device = " + Dev.m_Name + " Duplicated");
                return;
            }
            // Load copies the reader's result rows into the table before the reader is closed.
            devResult.Load(addDevResult);
            addDevResult.Close();
            // The counter is raised once the procedure call succeeds, before the result row is
            // checked.
            ++g_iDevicesAdded;
            if(devResult.Rows.Count < 1)
            {
                Console.WriteLine("**** Device = " + Dev.m_Name + " Failed to get Device Info - " + devResult.Rows.Count.ToString());
                return;
            }
            try
            {
                Dev.m_DeviceID = (int) devResult.Rows[0].ItemArray.GetValue(0);
                Dev.m_ModelID = (int) devResult.Rows[0].ItemArray.GetValue(3);
                Dev.m_FamilyID = (int) devResult.Rows[0].ItemArray.GetValue(6);
                Dev.m_DeviceTypeID = (int) devResult.Rows[0].ItemArray.GetValue(8);
            }
            catch
            {
                Console.WriteLine("**** Device = " + Dev.m_Name + " Failed to get Device Info2 - " + devResult.Rows.Count.ToString());
                return;
            }

            foreach(IDRS_Object obj in Dev.m_Objects)
                SaveObjectToDB(sqlConn, obj, Dev);
        }
        
        /// <summary>
        /// Resolves the object's id from its name and hierarchy string, stores each attribute's
        /// values, then recurses into child objects with the same device. Values are numbered as
        /// instances from 1 in list order, so an attribute holding a and b writes instance 1 = a
        /// and instance 2 = b. Attributes whose id lookup returns -1 are skipped; the sqlConn
        /// parameter is passed along, but the lookups use the static connection.
        /// </summary>
        private static void SaveObjectToDB(SqlConnection sqlConn, IDRS_Object obj, IDRS_Device Dev)
        {
            obj.m_ObjectID = getObjectID(obj.m_ObjectName, obj.m_ObjectHierarchy);
            foreach(IDRS_Attribute attr in obj.m_Attributes)
            {
                int attid = getAttributeID(attr.m_AttributeName, obj.m_ObjectID);
                if(attid != -1)
                {
                    int instance = 0;
                    foreach(string val in attr.m_Values)
                    {
                        ++instance;
                        AddAttributeValue(Dev.m_DeviceID, instance ,attid, val);
                    }
                }
            }
            foreach(IDRS_Object objtmp in obj.m_Objects)
                SaveObjectToDB(sqlConn, objtmp, Dev);
        }
        
        /// <summary>
        /// Rebuilds devices from the newest AssetHistory message per UniqueID. The Identity fields
        /// Type, Family, Model and UniqueId become device info, and the other Identity and
        /// Ready-to-Work fields become attributes of objects under an SS_Client root. Each
        /// non-asset Subsystems group becomes a top-level object, filled in by
        /// ParseSubsystemGroups. The device is then named, its name checked, and it is written with
        /// WriteDeviceToIdrs.
        /// </summary>
        private static void RebuildAssetDevices(SqlConnection sqlConn)
        {
            SqlCommand SelectHistory = null;
            try
            {
                // The correlated subquery keeps, for each UniqueID, only rows whose timestamp
                // equals that ID's maximum; two rows sharing the maximum would both be kept and
                // processed.
                SelectHistory = new SqlCommand("SELECT UniqueID, ServerTimeStamp, AssetMessage FROM AssetHistory h WHERE ServerTimeStamp = (SELECT MAX(ServerTimeStamp) FROM AssetHistory WHERE UniqueID = h.UniqueID)order by UniqueID ", sqlConn);
            }
            catch
            {
                Console.WriteLine("Failed to get Devices from Asset History");
                return;
            }
            DataTable Devices = new DataTable("Devices");
            // Set Timeout infinite 
            SelectHistory.CommandTimeout = 0;
            SqlDataReader historyReader = SelectHistory.ExecuteReader();
            Devices.Load(historyReader);
            Console.WriteLine("loaded Models Count = " + Devices.Rows.Count.ToString());
            for(int i = 0;i < Devices.Rows.Count;i++)
            {
                // Don't process any enteries that don't have a valid UID
                if(!((string)Devices.Rows[i].ItemArray.GetValue(0)).StartsWith("Unknown") && !((string)Devices.Rows[i].ItemArray.GetValue(0)).StartsWith("LOCALHOST") &&
                    !((string)Devices.Rows[i].ItemArray.GetValue(0)).Equals("SS_COMM_SRVR"))
                {
                    Console.WriteLine("Device = " + Devices.Rows[i].ItemArray.GetValue(0) + "  Time = " + Devices.Rows[i].ItemArray.GetValue(1));

                    // parse the xml to extract device info
                    XmlDocument objXML = new XmlDocument();
                    // Column 2 is AssetMessage; after DevInfoToEventFixup the messages are
                    // expected to have an Event root, which every XPath query below starts from.
                    objXML.LoadXml((string)Devices.Rows[i].ItemArray.GetValue(2));


                    // Parse out identity info
                    XmlNode identity = objXML.SelectSingleNode("Event/Subsystem[@Name='SS_Client']/Group[@Name='Identity']");

                    // The Ready-to-Work group is optional; when it is absent only the Identity
                    // fields become client attributes.
                    XmlNode clientReport = objXML.SelectSingleNode("Event/Subsystem[@Name='SS_Client']/Group[@Name='Ready-to-Work']");

                    {
                        // Messages without an Identity group are skipped entirely.
                        if(identity != null)
                        {

                            XmlNode type = identity.SelectSingleNode("Field[@Name='Type']");
                            XmlNode family = identity.SelectSingleNode("Field[@Name='Family']");
                            XmlNode model = identity.SelectSingleNode("Field[@Name='Model']");
                            XmlNode uID = identity.SelectSingleNode("Field[@Name='UniqueId']");

                            IDRS_Device dev = new IDRS_Device();
                            dev.SetDeviceInfo(uID.InnerText, type.InnerText, family.InnerText, model.InnerText, "");

                            // Create few built in Objects
                            IDRS_Object objClient = new IDRS_Object("SS_Client", "");
                            // Hierarchy strings list ancestors only and end with a pipe, so
                            // SS_Client| places Identity directly under the root SS_Client object.
                            IDRS_Object objIdentity = new IDRS_Object("Identity", "SS_Client|");
                            IDRS_Object objClientReport = new IDRS_Object("Ready-to-Work", "SS_Client|");

                            // Add new objects ot own objects
                            objClient.AddObject(objIdentity);
                            objClient.AddObject(objClientReport);

                            dev.AddObject(objClient);

                            // remove nodes we don't need
                            identity.RemoveChild(type);
                            identity.RemoveChild(family);
                            identity.RemoveChild(model);
                            identity.RemoveChild(uID);

                            foreach(XmlNode Item in identity)
                            {
                                // Each Field's Name attribute becomes the attribute name and its
                                // text the single value, stored later as instance 1.
                                IDRS_Attribute attr = new IDRS_Attribute(Item.Attributes["Name"].Value);
                                attr.AddValue(Item.InnerText);
                                objIdentity.AddAttribute(attr);
                            }

                            // Pick up client readiness info
                            if(clientReport != null)
                            {
                                foreach(XmlNode Item in clientReport)
                                {
                                    IDRS_Attribute attr = new IDRS_Attribute(Item.Attributes["Name"].Value);
                                    attr.AddValue(Item.InnerText);
                                    objClientReport.AddAttribute(attr);
                                }
                            }

                            // now get all subsystems
                            XmlNodeList subsys = objXML.SelectNodes("Event/Subsystem/Group[@Name='Subsystems']");
                            if(subsys != null && subsys.Count > 0)
                            {
                                foreach(XmlNode grp in subsys)
                                {
                                    // Ignore asset subsystems
                                    XmlAttribute isAsset = grp.Attributes["Asset"];
                                    // Groups marked Asset="true" are skipped; a missing Asset
                                    // attribute counts as not an asset.
                                    if(isAsset != null ? (isAsset.Value.CompareTo("true") == 0) : false)
                                        continue;
                                    // the instance would be the subsystem name
                                    string instance = grp.Attributes["Instance"].Value;
                                    // The subsystem's Instance becomes a root object, and that
                                    // name plus a pipe becomes the hierarchy for its children.
                                    IDRS_Object child = new IDRS_Object(instance, "");
                                    // Add the object to the device
                                    dev.AddObject(child);

                                    ParseSubsystemGroups(grp, child, instance + "|");
                                }
                            }
                            // If the device doesn't have a name in the XML, see if it has one in the SystemMonitor DB
                            if(String.IsNullOrEmpty(dev.m_Name))
                                dev.m_Name = GetNameFromConsoleDB(dev.m_UniqueIdentifier);
                            // verify dev name meets SQL standards
                            if(!String.IsNullOrEmpty(dev.m_Name))
                            {
                                // The pattern takes a letter followed by 1 to 14 word characters
                                // or hyphens, so a kept name is 2 to 15 characters long: Pump-01
                                // passes, while 1Pump or a name with a space is replaced by the
                                // unique identifier.
                                Regex rgx = new Regex("^[A-Za-z]{1}[\\w\\-]{1,14}$");
                                if(!rgx.IsMatch(dev.m_Name))
                                    dev.m_Name = dev.m_UniqueIdentifier;
                            }

                            // now save the device and any objects
                            WriteDeviceToIdrs(sqlConn, dev);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks nested groups named Group depth first, adding each as a child object whose
        /// hierarchy is the parent's path plus its Instance and a pipe, then adds the current
        /// node's Item groups as attributes. For a subsystem Power holding group Battery holding
        /// group Cell, Battery gets hierarchy Power| and Cell gets Power|Battery|, the form
        /// getObjectID splits.
        /// </summary>
        private static void ParseSubsystemGroups(XmlNode group, IDRS_Object obj, string hierarchy)
        {
            XmlNodeList subgrps = group.SelectNodes("Group[@Name='Group']");
            if(subgrps != null && subgrps.Count > 0)
            {
                foreach(XmlNode grp in subgrps)
                {
                    string instance = grp.Attributes["Instance"].Value;
                    IDRS_Object child = new IDRS_Object(instance, hierarchy);
                    // Add the object ot the existing object
                    obj.AddObject(child);
                    // now recurse into this object for subobjects
                    ParseSubsystemGroups(grp, child, hierarchy + instance + "|");
                }
            }
            // now process attributes
            ParseSubsystemGroupItems(group, obj);
        }

        /// <summary>
        /// Each child group named Item becomes one attribute, named by its Instance attribute,
        /// whose only value is the text of its Value field.
        /// </summary>
        private static void ParseSubsystemGroupItems(XmlNode grp, IDRS_Object Obj)
        {	
            XmlNodeList items = grp.SelectNodes("Group[@Name='Item']");
            if(items != null && items.Count > 0)
            {
                foreach(XmlNode item in items)
                {
                    IDRS_Attribute attr = new IDRS_Attribute(item.Attributes["Instance"].Value);
                    XmlNode valNode = item.SelectSingleNode("Field[@Name='Value']");
                    attr.AddValue(valNode.InnerText);
                    Obj.AddAttribute(attr);
                }
            }
        }

        /// <summary>
        /// Empties the device-related tables in a fixed order, first dropping the
        /// AssetHistory-to-Devices foreign key if it exists so history rows cannot block the
        /// Devices delete. The link and value tables are deleted before Devices. A SqlException
        /// stops the sequence and returns false with the earlier deletes already done; Main ignores
        /// the result.
        /// </summary>
        private static bool ClearIdrsDeviceData(SqlConnection sqlConn)
        {
            try
            {
                SqlCommand sqlCmd = new SqlCommand("IF  EXISTS (SELECT 1 FROM sysobjects WHERE id = OBJECT_ID(N'[dbo].[FK_AssetHistory_Devices]')" +
                    " and OBJECTPROPERTY(id, N'IsConstraint') = 1) ALTER Table [dbo].[AssetHistory] drop constraint [FK_AssetHistory_Devices]", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete Devices2Devices", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete Groups2Devices", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete Groups", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete AttributeValues", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete MacroVisionLicenses", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete LicenseFeatureStatistics", sqlConn);
                sqlCmd.ExecuteNonQuery();
                sqlCmd = new SqlCommand("Delete Devices", sqlConn);
                sqlCmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                Console.WriteLine("Exception clearing IDRS - " + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the current element's attributes and child nodes into the element the writer has
        /// open, which lets the caller rename an element: &lt;DevInfo
        /// a="1"&gt;&lt;X/&gt;&lt;/DevInfo&gt; becomes &lt;Event a="1"&gt;&lt;X/&gt;&lt;/Event&gt;
        /// once the caller closes it. The reader must be positioned on the start tag.
        /// </summary>
        private static void HandleInnerXML(XmlTextReader xmlTxtRdr, XmlTextWriter xmlTxtWrtr)
        {

            if (xmlTxtRdr.HasAttributes)  /* write the attributes */ 
            { 
                // The first move lands on attribute 0; each pass writes the current attribute's
                // name with the value at index n, then steps to the next attribute.
                xmlTxtRdr.MoveToNextAttribute();
                for (int n=0;n<xmlTxtRdr.AttributeCount;n++)
                {
                    xmlTxtWrtr.WriteAttributeString(xmlTxtRdr.LocalName,xmlTxtRdr.GetAttribute(n));
                    xmlTxtRdr.MoveToNextAttribute(); 
                } 
            }
            // Every child node of the element is copied verbatim into the caller's element. WriteNode
            // itself moves the reader on to the next sibling, up to the element's end tag.
            xmlTxtRdr.Read();
            while (xmlTxtRdr.NodeType != XmlNodeType.EndElement && !xmlTxtRdr.EOF) 
            { 
                 xmlTxtWrtr.WriteNode(xmlTxtRdr, true); 
            }
        }

        // Fix up AssetMessages enties stored as "DevInfo" to "Event"
        private static int DevInfoToEventFixup(SqlConnection conn)
        {
            SqlCommand historyCommand = null;
            // Every AssetHistory row is loaded into memory. Each message whose first node read is
            // a DevInfo element is rewritten with an Event root, and its row is replaced by
            // deleting it and inserting a new one with the same HistoryID, UniqueID and
            // ServerTimeStamp. The return value is the number of rows loaded, not the number
            // repaired; Main uses it to tell an empty history table from a loaded one.
            int repaired = 0;
            try
            {
                historyCommand = new SqlCommand("Select * from AssetHistory", conn);
            }
            catch
            {
                Console.WriteLine("Failed DB Command string");
                return 0;
            }
            DataTable AssetMessages = new DataTable("Msgs");
            SqlDataReader historyReader = historyCommand.ExecuteReader();   // load all messages in datatable
            AssetMessages.Load(historyReader);
            historyReader.Close();

            Console.WriteLine("loaded Msgs Count = " + AssetMessages.Rows.Count.ToString());
            if (AssetMessages.Rows.Count == 0)
                return 0;
            // Initialize XML Text Reader to parse the XML document 
            StringReader theReader = new StringReader(AssetMessages.Rows[0]["AssetMessage"].ToString()); 
            XmlTextReader xmlReader = new XmlTextReader(theReader);

            // At the top of each pass the reader holds row i-1. A DevInfo match lowers i so the
            // delete and insert address that same row, and the i++ further down restores it.
            // Example with three rows: pass i=1 reads row 0; if it is DevInfo, row 0 is replaced,
            // i returns to 1, the reader is reopened on row 1, and the loop moves on to i=2.
            for( int i=1; i<=AssetMessages.Rows.Count; i++)
            {
                TextWriter mWriter = new StringWriter();
                XmlTextWriter xmlTxtWriter = new XmlTextWriter(mWriter);
                // Only the first node is examined, so a message that begins with something other
                // than an element, such as an XML declaration, is left unchanged.
                xmlReader.Read();
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "DevInfo") 
                {
                    i--;
                    xmlTxtWriter.WriteStartElement("Event");
                    HandleInnerXML(xmlReader, xmlTxtWriter);
                    xmlTxtWriter.WriteEndElement();
                    // Delete DevInfo Line
                    try
                    {
                        historyCommand.CommandText = "DELETE FROM AssetHistory WHERE(HistoryID = @historyid)";
                        historyCommand.Parameters.Clear();
                        // The old row is deleted before the rewritten one is inserted under the
                        // same HistoryID, so the id is reused.
                        historyCommand.Parameters.AddWithValue("@historyid", AssetMessages.Rows[i]["HistoryID"]);
                        historyCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                        Console.WriteLine("Failure deleting DB row " + i);
                        // A failed delete or insert stops the whole fixup and returns 0, which
                        // Main reads as an empty table and exits.
                        return 0;
                    }
                    try
                    {
                        // Write corrected string to DB
                        historyCommand.CommandText = "Insert INTO AssetHistory (HistoryID, UniqueID, ServerTimeStamp, AssetMessage) VALUES(@historyid, @uniqueid, @timestamp, @message)";
                        historyCommand.Parameters.Clear();
                        historyCommand.Parameters.AddWithValue("@historyid", AssetMessages.Rows[i]["HistoryID"]);
                        historyCommand.Parameters.AddWithValue("@uniqueid", AssetMessages.Rows[i]["UniqueID"]);
                        historyCommand.Parameters.AddWithValue("@timestamp", AssetMessages.Rows[i]["ServerTimeStamp"]);
                        historyCommand.Parameters.AddWithValue("@message", mWriter.ToString());
                        historyCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                        Console.WriteLine("Failure inserting DB row " + i);
                        return 0;
                    }
                    i++;
                    repaired++;
                }
                // This reopens the reader on row i for the next pass. After the last row there is none.
                if (i == AssetMessages.Rows.Count)
                    break;
                theReader = new StringReader(AssetMessages.Rows[i]["AssetMessage"].ToString()); 
                xmlReader = new XmlTextReader(theReader);
            }

            Console.WriteLine("Fixed " + repaired + " entries in AssetHistory Table");
            return AssetMessages.Rows.Count;
        }

        /// <summary>
        /// Expects the SQL Server instance as the first argument and optionally -rebuild as the
        /// second. After opening the shared connection it either rebuilds from AssetHistory, when
        /// the version check is negative or -rebuild was given, or restores devices from
        /// AssetDevices.bak. In both cases it then restores licenses from Licenses.bak and prints
        /// the counters.
        /// </summary>
        static void Main(string[] args)
        {
            bool Rebuild = false;
            if (args.Length < 1)
            {
                throw new System.ArgumentException("Missing database instance name.");
            }
            // The -rebuild flag is read only when there are exactly two arguments; with three or
            // more it is ignored.
            if (args.Length == 2)
            {
                if (args[1] == "-rebuild")
                    {
                        Console.WriteLine ("Set to rebuild from AssetHistory Table after clearing Device DB");
                        Rebuild = true;
                    }
            }
            
            
            

            SqlConnectionStringBuilder connStrBldr = new SqlConnectionStringBuilder();
            connStrBldr["Data Source"] = args[0];
            // Windows integrated authentication is used, so the account running the process needs
            // rights on the IDRS catalog.
            connStrBldr["Integrated Security"] = true;
            connStrBldr["Initial Catalog"] = "IDRS";
            sqlConn = new SqlConnection(connStrBldr.ConnectionString);
            sqlConn.Open();
            // Any negative result, including a missing version file or a version that sorts below
            // 3.40, selects the rebuild path.
            int iCheckVer = CheckDBVersion(sqlConn, "IDRS", "3.40");
 
            // The non-short-circuit | evaluates both operands, and both are already computed
            // bools, so it behaves like ||.
            if (iCheckVer < 0 | Rebuild)
            { 
                Console.WriteLine("FixUp Asset History Table...");
                   int retVal = DevInfoToEventFixup(sqlConn);
                   // The fixup returns the loaded row count, or 0 after a failed rewrite; below 1
                   // the rebuild is abandoned before any table is cleared.
                   if (retVal < 1)
                   {
                       Console.WriteLine("AssetHistory table must be restored before rebuilding devices.  Exiting...");
                       return;
                   }
                   if (Rebuild)
                   {
                       Console.WriteLine("Clearing Device DB...");
                       // Clearing happens only with -rebuild; a version mismatch alone rebuilds
                       // alongside the existing device rows.
                       ClearIdrsDeviceData(sqlConn);
                   }
                   Console.WriteLine("Rebuilding Device DB...");
                   RebuildAssetDevices(sqlConn);
            }
            else if(File.Exists(Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\AssetDevices.bak")))
            {
                // Read in the info
                using (StreamReader sr = new StreamReader(Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\AssetDevices.bak")))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // The first blank line, or line without a semicolon, ends reading of the
                        // whole file, not just that line.
                        if(string.IsNullOrEmpty(line) || !line.Contains(";"))
                            break;
                        try
                        {
                            // Fields by position: 0 unique id, 1 device name, 2 device type, 3
                            // family, 4 model, 5 object name, 6 object hierarchy, 7 attribute
                            // name, 8 instance number, 9 value. Each lookup feeds its id to the
                            // next, and -1 at any step skips the line.
                            string [] restoreData = line.Split(new char[] {';'});
                            int deviceType = getDeviceType(restoreData[2]);
                            if(deviceType == -1)
                                continue;

                            // Grab Family from the console db if can't make do with the asset history version
                            string devFamily = GetFamilyFromConsoleDB(restoreData[0]);
                            // Null comes back when the other database is absent or lacks the
                            // device, so the file's own family field is used.
                            if(devFamily == null)
                                devFamily = restoreData[3];
                            int family = getFamily(devFamily, deviceType);
                            if(family == -1)
                                continue;

                            int model = getModelId(restoreData[4], family);
                            if(model == -1)
                                continue;

                            int deviceId = getDeviceId(restoreData[0], restoreData[1], model);
                            if(deviceId == -1)
                                continue;

                            int objectId = getObjectID(restoreData[5], restoreData[6]);
                            if(objectId == -1)
                                continue;

                            int attrId = getAttributeID(restoreData[7], objectId);
                            if(attrId == -1)
                                continue;

                            // A non-numeric instance field throws here and is reported by the
                            // catch below, after the earlier lookups may already have inserted
                            // rows.
                            AddAttributeValue(deviceId, Int32.Parse(restoreData[8]), attrId, restoreData[9]);
                        }
                        catch
                        {
                            // Any exception, including an index out of range from a line with too
                            // few fields, is logged and reading goes on with the next line.
                            Console.WriteLine("** Failed to restore device - {0}", line);
                        }
                    }
                }
            }
            else
                Console.WriteLine("** File not found - " + Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\AssetDevices.bak"));

            // The license restore runs after either branch above, so licenses are applied to
            // devices created by whichever path ran.
            if(File.Exists(Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\Licenses.bak")))
            {
                Console.WriteLine("Restoring Licenses");
                // Read in the info
                using (StreamReader sr = new StreamReader(Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\Licenses.bak")))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if(string.IsNullOrEmpty(line) || !line.Contains(";"))
                            break;
                        try
                        {
                            // Fields 0 to 10 describe the license, 11 is the device's unique
                            // identifier, and 12 to 16 are the count, assigned date, locked count,
                            // pending action and record hash of the assignment.
                            string [] restoreData = line.Split(new char[] {';'});

                            int licenseID = getLicenseID(restoreData[0], restoreData[1], restoreData[2], Int32.Parse(restoreData[3]), restoreData[4], restoreData[5], restoreData[6],
                                Int32.Parse(restoreData[7]), Int32.Parse(restoreData[8]), restoreData[9], restoreData[10]);
                            if(licenseID == -1)
                                continue;

                            // The name and model arguments matter only when no device with this
                            // identifier exists; an existing device is matched by identifier
                            // alone.
                            int deviceId = getDeviceId(restoreData[11], null, 0);
                            if(deviceId == -1)
                                continue;

                            // DateTime.Parse uses the current culture, so the date text must be in
                            // a format that culture reads; otherwise the line is logged as failed.
                            AddClientLicense(deviceId, licenseID, Int32.Parse(restoreData[12]), DateTime.Parse(restoreData[13]), Int32.Parse(restoreData[14]), restoreData[15], restoreData[16]);
                        }
                        catch
                        {
                            Console.WriteLine("** Failed to restore license - {0}", line);
                        }
                    }
                }
            }
            else
                Console.WriteLine("** File not found - " + Environment.ExpandEnvironmentVariables("%SystemRoot%\\TEMP\\SSDBBackup\\Licenses.bak"));

            PrintStatistics();
        }



        /// <summary>
        /// Prints the static counters gathered during the run; they are never reset, so each covers
        /// every insert or update since the process started.
        /// </summary>
        private static void PrintStatistics()
        {
            System.Console.WriteLine("**** Restore complete ****");
            System.Console.WriteLine("**** Device Types Restored - {0}", g_iDeviceTypesAdded);
            System.Console.WriteLine("**** Device Familys Restored - {0}", g_iFamilysAdded);
            System.Console.WriteLine("**** Device Models Restored - {0}", g_iModelsAdded);
            System.Console.WriteLine("**** Objects Restored - {0}", g_iObjectsAdded);
            System.Console.WriteLine("**** Attributes Restored - {0}", g_iAttributesAdded);
            System.Console.WriteLine("**** Devices Restored - {0}", g_iDevicesAdded);
            System.Console.WriteLine("**** Devices Values Restored - {0}", g_iValuesAdded);
            System.Console.WriteLine("**** Devices Values Updated - {0}", g_iValuesUpdated);
            System.Console.WriteLine("**** Device Licenses Restored - {0}", g_iLicensesAdded);
        }

    }
}
