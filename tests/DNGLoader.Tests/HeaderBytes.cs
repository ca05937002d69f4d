/*
 * Writes a package header with a BinaryWriter, little-endian, through chained calls. The
 * constructor writes the fixed fields and Module writes one module record. EndModules closes the
 * list, and for version 2 Group writes the group records that follow it.
 */
using System.IO;
using System.IO.Hashing;
using System.Text;

namespace DNGLoader.Tests
{
    /// <summary>
    /// Builds a package header in the layout MODULE_ParseFileHeader reads.
    /// </summary>
    class HeaderBytes
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter bw;
        readonly byte ucHeaderVer;

        public HeaderBytes(byte ucHeaderVer, int nModuleCnt, ushort usVendor = 0)
        {
            bw = new BinaryWriter(ms);
            this.ucHeaderVer = ucHeaderVer;
            bw.Write(ucHeaderVer);
            bw.Write(usVendor);
            bw.Write((ushort) 0);   // product
            bw.Write((ushort) 0);   // model
            bw.Write(0L);           // create time
            // The module count is one byte, and a test may give a count without as many records.
            bw.Write((byte) nModuleCnt);
        }

        public HeaderBytes Module(byte ucModule, uint uVersion, byte[] aucPayload, string pcCmds = "", uint? uCmdLength = null)
        {
            bw.Write(ucModule);
            return Record(uVersion, aucPayload, pcCmds, uCmdLength);
        }

        // Ends the module list: no notice message and, from version 2 on, the group block's count
        public HeaderBytes EndModules(int nGroupCnt = 0)
        {
            bw.Write(0);
            if (ucHeaderVer > 1) {
                bw.Write(0x10000000u);
                bw.Write((byte) nGroupCnt);
            }
            return this;
        }

        public HeaderBytes Group(byte ucModule, byte ucGroup, uint uVersion, byte[] aucPayload)
        {
            bw.Write(ucModule);
            bw.Write(ucGroup);
            return Record(uVersion, aucPayload, "", null);
        }

        HeaderBytes Record(uint uVersion, byte[] aucPayload, string pcCmds, uint? uCmdLength)
        {
            bw.Write(uVersion);
            bw.Write(0x01DC000000000000L);  // create date
            bw.Write(aucPayload.Length);
            // uCmdLength overrides the real length, so a test can declare 500 bytes of commands
            // after a five-byte text.
            bw.Write(uCmdLength ?? (uint) pcCmds.Length);
            bw.Write(Encoding.ASCII.GetBytes(pcCmds));
            // Only the payload's CRC goes into the header, not the payload itself.
            bw.Write(Crc32.HashToUInt32(aucPayload));
            return this;
        }

        public byte[] ToArray()
        {
            return ms.ToArray();
        }
    }
}
