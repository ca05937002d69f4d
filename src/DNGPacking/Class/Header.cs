/*
 * Holds one module's packing header as plain auto-properties, with no validation or derived
 * values. The constructor fills the numeric and command fields exactly as given. mstrFilePath and
 * mstrVersion stay null until a caller assigns them.
 */
namespace DNGPacking.Class
{
    class Header
    {
        public byte mbModule
        {
            set;
            get;
        }
        public byte mbGroup
        {
            set;
            get;
        }
        public int mnVersion
        {
            set;
            get;
        }
        public long mlCreateDate
        {
            set;
            get;
        }
        public int mnFileSize
        {
            set;
            get;
        }
        public int mnCmdLength
        {
            set;
            get;
        }
        public string mstrCmdList
        {
            set;
            get;
        }
        public int mnCRC
        {
            set;
            get;
        }
        public string mstrFilePath
        {
            set;
            get;
        }
        public string mstrVersion
        {
            set;
            get;
        }

        /// <summary>
        /// Stores every argument unchanged; nothing checks that nCmdLength matches strCmdList's
        /// length or that nCRC matches any data.
        /// </summary>
        public Header(byte bModule, byte bGroup, int nVersion, long lCreateDate,
                        int nFileSize, int nCmdLength, string strCmdList, int nCRC)
        {
            mbModule = bModule;
            mbGroup = bGroup;
            mnVersion = nVersion;
            mlCreateDate = lCreateDate;
            mnFileSize = nFileSize;
            mnCmdLength = nCmdLength;
            mstrCmdList = strCmdList;
            mnCRC = nCRC;
        }
    }
}
