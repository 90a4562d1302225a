/*
 * Holds device data in memory as a tree: a device owns objects, each object can own child objects
 * and attributes, and each attribute holds string values. Callers build it top-down by creating
 * nodes and appending them with the Add methods.
 */
using System.Collections.Generic;

namespace RestoreAssetDevices
{
    class IDRS_Device
    {
        public string m_UniqueIdentifier;
        public string m_Name;
        public string m_DeviceType;
        public string m_Family;
        public string m_Model;
        public int m_DeviceID;
        public int m_DeviceTypeID;
        public int m_FamilyID;
        public int m_ModelID;

        /// <summary>
        /// Starts empty, so callers can append without a null check; order follows the AddObject
        /// calls.
        /// </summary>
        public List<IDRS_Object> m_Objects = new List<IDRS_Object>();

        /// <summary>
        /// Sets only the five string fields; the integer ID fields are left untouched.
        /// </summary>
        public void SetDeviceInfo(string UniqueIdentifier, string DeviceType, string Family, string Model, string Name)
        {
            m_UniqueIdentifier = UniqueIdentifier;
            m_DeviceType = DeviceType;
            m_Family = Family;
            m_Model = Model;
            m_Name = Name;
        }

        public void AddObject(IDRS_Object obj)
        {
            m_Objects.Add(obj);
        }

    }

    class IDRS_Object
    {
        public string m_ObjectName;
        public string m_ObjectHierarchy;
        public int m_ObjectID;

        /// <summary>
        /// Children are the same type, so objects nest to any depth.
        /// </summary>
        public List<IDRS_Object> m_Objects = new List<IDRS_Object>();
        public List<IDRS_Attribute> m_Attributes = new List<IDRS_Attribute>();

        /// <summary>
        /// m_ObjectID is not set here and stays 0 until assigned.
        /// </summary>
        public IDRS_Object(string name, string hierarchy)
        {
            m_ObjectName = name;
            m_ObjectHierarchy = hierarchy;
        }

        public void AddObject(IDRS_Object obj)
        {
            m_Objects.Add(obj);
        }

        public void AddAttribute(IDRS_Attribute attr)
        {
            m_Attributes.Add(attr);
        }

    }

    class IDRS_Attribute
    {
        public string m_AttributeName;

        public List<string> m_Values = new List<string>();

        public IDRS_Attribute(string name)
        {
            m_AttributeName = name;
        }

        /// <summary>
        /// Values are appended in call order; duplicates and null are kept as given.
        /// </summary>
        public void AddValue(string val)
        {
            m_Values.Add(val);

            
        }

    }
}
