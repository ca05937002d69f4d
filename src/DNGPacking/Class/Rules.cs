/*
 * Provides helpers for a sectioned text file: it builds and recognizes "[title]" section headers,
 * "<title>" user messages, "; " comments and "file=", "ver=" and "group=" keys. It also parses and
 * increments four-part dotted versions, classifies a binary by its byte size, and maps groups to
 * version numbers and back. The Is* tests check only a first character or prefix, so callers strip
 * the value with the matching Get* method after a test succeeds. The size and group tables are
 * read-only and shared by every lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;

namespace DNGPacking.Class
{
    class Rules
    {
        /// <summary>
        /// Key prefixes; the Is* methods compare exactly these characters, case-sensitively, and
        /// the Get* methods cut exactly this many characters from the front.
        /// </summary>
        const string MODULE_INFO_FILE = "file=";
        const string MODULE_INFO_VER = "ver=";
        const string MODULE_INFO_GROUP = "group=";
        const string MAGIC_CODE = "DNG CAM";
        /// <summary>
        /// A file of exactly this many bytes is reported as FPGA before the range table is
        /// searched; without that check it would match the MOD_KERNEL range.
        /// </summary>
        const int FPGA_BIN_SIZE = 2495744;    // FPGA.bin size

        DispMsg mMsg = new DispMsg();

        /// <summary>
        /// Returns the index of the nNth occurrence, or -1 when there are fewer. nNth of 0 returns
        /// -1.
        /// </summary>
        public int GetIndexOfNthChar(int nNth, char cFind, string strText)
        {
            int nNthIndex = -1;
            for (int i = 0; i < nNth; i++)
            {
                // Each search starts just past the previous hit, and the count keeps start plus
                // count equal to Length; for example nNth 2, 'a' and "banana" give 1, then 3.
                nNthIndex = strText.IndexOf(cFind, nNthIndex + 1, strText.Length - nNthIndex - 1);
                if (nNthIndex == -1)
                    break;
            }

            return nNthIndex;
        }
        public string MakeUserMsgTitleString(string strText)
        {
            string strFinalText = "<" + strText + ">";

            return strFinalText;
        }
        public bool IsUserMsgTitleString(string strText)
        {
            if (string.IsNullOrEmpty(strText))
                return false;

            if (strText[0] == '<')
                return true;

            return false;
        }
        public string GetUsrMsgTitleString(string strText)
        {
            // Drops the first and last characters without checking that they are brackets, so
            // "<ab>" gives "ab"; a string shorter than two characters throws.
            return strText.Substring(1, strText.Length - 2);
        }
        public string MakeTitleString(string strText)
        {
            string strFinalText = "[" + strText + "]";

            return strFinalText;
        }
        public bool IsTitleString(string strText)
        {
            if (string.IsNullOrEmpty(strText))
                return false;

            if (strText[0] == '[')
                return true;

            return false;
        }
        public string GetTitleString(string strText)
        {
            // Works like GetUsrMsgTitleString: "[FS]" gives "FS", and a string shorter than two
            // characters throws.
            return strText.Substring(1, strText.Length - 2);
        }
        public string MakeCommentString(string strText)
        {
            // Writes "; " before the text, while IsCommentString needs only the leading ';'.
            string strFinalText = "; " + strText;
            return strFinalText;
        }
        public bool IsCommentString(string strText)
        {
            if (string.IsNullOrEmpty(strText))
                return false;

            if (strText[0] == ';')
                return true;

            return false;
        }

        public string MakeFilePathString(string strText)
        {
            return (MODULE_INFO_FILE + strText);
        }
        public bool IsFilePathString(string strText)
        {
            // Compares just the first five characters, so "file=a.bin" matches and a string
            // shorter than the prefix does not.
            if (String.Compare(MODULE_INFO_FILE, 0, strText, 0, MODULE_INFO_FILE.Length) == 0)
                return true;

            return false;
        }

        public string MakeVersionString(string strText)
        {
            return (MODULE_INFO_VER + strText);
        }
        public bool IsVersionString(string strText)
        {
            if (String.Compare(MODULE_INFO_VER, 0, strText, 0, MODULE_INFO_VER.Length) == 0)
                return true;

            return false;
        }
        public string GetVersionString(string strText)
        {
            return (strText.Substring(MODULE_INFO_VER.Length));
        }

        public string MakeGroupString(string strText)
        {
            return (MODULE_INFO_GROUP + strText);
        }
        public bool IsGroupString(string strText)
        {
            if (String.Compare(MODULE_INFO_GROUP, 0, strText, 0, MODULE_INFO_GROUP.Length) == 0)
                return true;

            return false;
        }
        public string GetGroupString(string strText)
        {
            return (strText.Substring(MODULE_INFO_GROUP.Length));
        }
        public string GetFilePathString(string strText)
        {
            return (strText.Substring(MODULE_INFO_FILE.Length));
        }
        /// <summary>
        /// Fills ver with up to four dotted parts, zeroing it first so missing parts stay 0;
        /// "1.2.x" gives [1,2,0,0] and an empty string gives all zeros; ver needs a slot for each
        /// part it receives.
        /// </summary>
        public void ExtractVersionNo(string strVersion, ref int[] ver)
        {
            int nPos = 0, nFound = 0;

            int new_idx = 0;
            for (int i = 0; i < ver.Length; i++)
                ver[i] = 0;

            while ((nFound < strVersion.Length) && (nPos > -1))
            {
                // The last part has no following dot, so the string end closes it.
                if ((nPos = strVersion.IndexOf('.', nFound)) == -1)
                {
                    nPos = strVersion.Length;
                }

                // An empty or non-numeric part, as in "1..3", stores 0.
                if (int.TryParse(strVersion.Substring(nFound, nPos - nFound), out ver[new_idx]) == false)
                    ver[new_idx] = 0;

                nFound = nPos + 1;

                // ex) 0.9.0.7.0 : to escape loop
                if ((new_idx += 1) >= 4)
                    break;
            }
        }
        /// <summary>
        /// Counts like four digits capped at 0xff: it raises the lowest part below 255 and resets
        /// the parts after it, so [1,2,255,255] becomes [1,3,0,0] and [255,255,255,255] is left
        /// unchanged; ver needs at least four elements.
        /// </summary>
        public void IncreaseVersionNo(ref int[] ver)
        {
            if (ver[3] < 0xff)
            {
                ver[3]++;
            }
            else
            {
                if (ver[2] < 0xff)
                {
                    ver[2]++;
                    ver[3] = 0;
                }
                else
                {
                    if (ver[1] < 0xff)
                    {
                        ver[1]++;
                        ver[2] = ver[3] = 0;
                    }
                    else
                    {
                        if (ver[0] < 0xff)
                        {
                            ver[0]++;
                            ver[1] = ver[2] = ver[3] = 0;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Counts the non-empty lines that start with '[' and reads sr to its end, so a caller must
        /// rewind or reopen the stream before reading it again.
        /// </summary>
        public int GetModuleCount(StreamReader sr)
        {
            int nModCount = 0;
            string strBlock;

            while ((strBlock = sr.ReadLine()) != null)
            {
                // find a section block title
                if (String.IsNullOrEmpty(strBlock) == false)
                {
                    if ((IsCommentString(strBlock) == false) && (IsTitleString(strBlock) == true))
                    {
                        nModCount++;
                    }
                }
            }

            return (nModCount);
        }
        /// <summary>
        /// ASCIIEncoding turns each non-ASCII character into '?', so one byte is produced per
        /// character.
        /// </summary>
        public byte[] GetByteFromString(string strText)
        {
            return (new ASCIIEncoding().GetBytes(strText));
        }
        public string GetStringFromByte(byte[] data, int idx, int length)
        {
            return (new ASCIIEncoding().GetString(data, idx, length));
        }
        /// <summary>
        /// Returns a new seven-byte ASCII array on each call, so callers may change it freely.
        /// </summary>
        public byte[] GetMagicCode()
        {
            return GetByteFromString(MAGIC_CODE);
        }
        /// <summary>
        /// The six size-range entries plus one, which equals the seven eModules values including
        /// MOD_OTHERS.
        /// </summary>
        public int GetPossibleModuleCount()
        {
            return (mFileSizeRange.Count + 1);
        }
        public int GetMaxFileSize(int idx)
        {
            // Returns the exclusive upper bound of table row idx, or 0 when idx is past the table;
            // a negative idx throws.
            return ((idx < mFileSizeRange.Count) ? mFileSizeRange[idx].mnMaxSize : 0);
        }
        public int GetFPGABinSize()
        {
            return (FPGA_BIN_SIZE);
        }
        public eModules DetectFileTypeFromSize(int size)
        {
            // FPGA.bin has a fixed size
            if (size == FPGA_BIN_SIZE)
                return eModules.MOD_FPGA;

            // Search with range
            for (int i = 0; i < (mFileSizeRange.Count); i++)
            {
                // Both bounds are exclusive, so a size of exactly 65536 matches neither MOD_POWER
                // nor MOD_1STBOOT and returns MOD_OTHERS; the ranges do not overlap, so row order
                // does not change the result.
                if (size > mFileSizeRange[i].mnMinSize && size < mFileSizeRange[i].mnMaxSize)
                    return mFileSizeRange[i].meId;
            }

            // Or eModules.MOD_OTHERS
            return eModules.MOD_OTHERS;
        }

        #region Version
        /// <summary>
        /// One table row: a module and the exclusive minimum and maximum byte sizes that identify
        /// it.
        /// </summary>
        private struct FileSize
        {
            public readonly eModules meId;
            public readonly int mnMinSize;
            public readonly int mnMaxSize;
            public FileSize(eModules id, int nMin, int nMax)
            {
                meId = id;
                mnMinSize = nMin;
                mnMaxSize = nMax;
            }
        }

        /// <summary>
        /// Rows follow eModules order from MOD_1STBOOT to MOD_POWER, so row index i matches module
        /// ordinal i for GetMaxFileSize callers.
        /// </summary>
        private readonly IList<FileSize> mFileSizeRange =
            new ReadOnlyCollection<FileSize>(new[] {
                new FileSize(eModules.MOD_1STBOOT   ,65536, 131072),
                new FileSize(eModules.MOD_2NDBOOT   ,196608, 393216),
                new FileSize(eModules.MOD_KERNEL    ,1048576, 3145728),
                new FileSize(eModules.MOD_FS        ,33554432, 67108864),
                new FileSize(eModules.MOD_FPGA      ,6291456, 9437184),
                new FileSize(eModules.MOD_POWER     ,1280,   65536),
            });
        #endregion 
        #region Group
        /// <summary>
        /// Pairs a group with its default version number.
        /// </summary>
        private class GroupInfo
        {
            public readonly eGroups meId;
            public readonly int mnVer;
            public GroupInfo(eGroups eId, int nVer)
            {
                meId = eId;
                mnVer = nVer;
            }
        }

        /// <summary>
        /// Each number equals its enum ordinal, 0 to 31; row 1 (GROUP_1) is the fallback for both
        /// lookups below.
        /// </summary>
        private readonly IList<GroupInfo> mGroupVerInfo =
            new ReadOnlyCollection<GroupInfo>(new[]{
            new GroupInfo( eGroups.GROUP_ALL , 0 ),
            new GroupInfo( eGroups.GROUP_1   , 1 ),
            new GroupInfo( eGroups.GROUP_2   , 2 ),
            new GroupInfo( eGroups.GROUP_3   , 3 ),
            new GroupInfo( eGroups.GROUP_4   , 4 ),
            new GroupInfo( eGroups.GROUP_5   , 5 ),
            new GroupInfo( eGroups.GROUP_6   , 6 ),
            new GroupInfo( eGroups.GROUP_7   , 7 ),
            new GroupInfo( eGroups.GROUP_8   , 8 ),
            new GroupInfo( eGroups.GROUP_9   , 9 ),
            new GroupInfo( eGroups.GROUP_10  , 10),
            new GroupInfo( eGroups.GROUP_11  , 11),
            new GroupInfo( eGroups.GROUP_12  , 12),
            new GroupInfo( eGroups.GROUP_13  , 13),
            new GroupInfo( eGroups.GROUP_14  , 14),
            new GroupInfo( eGroups.GROUP_15  , 15),
            new GroupInfo( eGroups.GROUP_16  , 16),
            new GroupInfo( eGroups.GROUP_17  , 17),
            new GroupInfo( eGroups.GROUP_18  , 18),
            new GroupInfo( eGroups.GROUP_19  , 19),
            new GroupInfo( eGroups.GROUP_20  , 20),
            new GroupInfo( eGroups.GROUP_21  , 21),
            new GroupInfo( eGroups.GROUP_22  , 22),
            new GroupInfo( eGroups.GROUP_23  , 23),
            new GroupInfo( eGroups.GROUP_24  , 24),
            new GroupInfo( eGroups.GROUP_25  , 25),
            new GroupInfo( eGroups.GROUP_26  , 26),
            new GroupInfo( eGroups.GROUP_27  , 27),
            new GroupInfo( eGroups.GROUP_28  , 28),
            new GroupInfo( eGroups.GROUP_29  , 29),
            new GroupInfo( eGroups.GROUP_30  , 30),
            new GroupInfo( eGroups.GROUP_31  , 31)});

        public int GetDefaultVerFromGroup(eGroups eId)
        {
            for (int i = 0; i < (mGroupVerInfo.Count); i++)
            {
                if (mGroupVerInfo[i].meId == eId)
                    return mGroupVerInfo[i].mnVer % 16;
            }
            mMsg.Printf("ERROR> Fail to get default group version from group (" + eId + ")\n");

            // An unmatched id returns 1 after printing the error.
            return mGroupVerInfo[1].mnVer;
        }
        public eGroups GetGroupFromDefaultVer(uint uVer)
        {
            // Adds 16 when bit 16 is set to the value of bits 8 to 15; for example 0x00010300
            // gives 16 + 3 = 19, so GROUP_19. Results range from 0 to 271, and anything above 31
            // matches no row.
            uint uVerCur = ((((uVer >> 16) & 0xffff) % 2) * 16) + ((uVer >> 8) & 0xff);

            for (int i = 0; i < (mGroupVerInfo.Count); i++)
            {
                if (uVerCur == mGroupVerInfo[i].mnVer)
                    return mGroupVerInfo[i].meId;
            }
            mMsg.Printf("ERROR!! : Fail to get default group id from version (" + "0x" + String.Format("{0:X8}", uVer) + ")\n");

            // Falls back to GROUP_1 after printing the version in eight hex digits.
            return mGroupVerInfo[1].meId;
        }

        #endregion

    }

    #region Build Version
    public enum eVendor
    {
        VENDOR_EVVIMEX,
    }

    public enum eProduct
    {
        PRODUCT_CAMERA,
    }

    public enum eModel
    {
        MODEL_D16,
    }
    #endregion 
    #region Baseline Version
    /// <summary>
    /// The first six values match the size-table rows; MOD_OTHERS is returned when no size matches.
    /// </summary>
    public enum eModules
    {
        MOD_1STBOOT,
        MOD_2NDBOOT,
        MOD_KERNEL,
        MOD_FS,
        MOD_FPGA,
        MOD_POWER,
        MOD_OTHERS,
    }

    public enum eBuildTarget
    {
        TARGET_BASELINE,
        TARGET_RELEASE,
    }

    public enum eLoaderVer
    {
        LOADER_ALLVER,
        LOADER_0_9_0_7,
    }

    /// <summary>
    /// Each value's ordinal equals its group number, with GROUP_ALL as 0.
    /// </summary>
    public enum eGroups
    {
        GROUP_ALL,
        GROUP_1,
        GROUP_2,
        GROUP_3,
        GROUP_4,
        GROUP_5,
        GROUP_6,
        GROUP_7,
        GROUP_8,
        GROUP_9,
        GROUP_10,
        GROUP_11,
        GROUP_12,
        GROUP_13,
        GROUP_14,
        GROUP_15,
        GROUP_16,
        GROUP_17,
        GROUP_18,
        GROUP_19,
        GROUP_20,
        GROUP_21,
        GROUP_22,
        GROUP_23,
        GROUP_24,
        GROUP_25,
        GROUP_26,
        GROUP_27,
        GROUP_28,
        GROUP_29,
        GROUP_30,
        GROUP_31,
    }

    public enum eDefinition
    {
        DEF_BUILD_TARGET,
        DEF_VENDOR,
        DEF_PRODUCT,
        DEF_MODEL,
        DEF_LOADER_VER,
        DEF_MODULE,
        DEF_GROUP,
    }
    #endregion 
}
