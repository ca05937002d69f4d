/*
 * Tests rsa_crypto's block decryption and the Rules helpers from DNGPacking. The Rules tests cover
 * version parsing and increment, file type by size, group mapping, and the make, test and get
 * functions for config lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using DNGPacking.Class;
using Xunit;

namespace DNGLoader.Tests
{
    public class PackingTests
    {
        [Fact]
        public void RSADecrypt_OfNMinusOneFollowsTheDocumentedSteps()
        {
            // (n-1)^e mod n is n-1 again for an odd e, so no key is needed
            byte[] aucModulus = Convert.FromBase64String("r2npHXDNH87qcMruepxpA85HKFZeIXBnvh0DDau0dQ1efv8I6am4WZoqV2qKc6GYmD62N6t6AOxJZHKfhs94tQFTNaH3Kydxjs/QQagn11WRGnbtJhTjhWPS6DwBnfijkMwNBRfZKwNLZ+w0C55ZQx6a7CtlFj5T8vciDGmCF10=");
            // The modulus bytes are reversed to little-endian, with a zero byte on top so
            // BigInteger reads them as positive. n - 1 keeps the top bit of the 128-byte modulus,
            // so ToByteArray adds a sign byte, giving 129.
            byte[] aucBlock = (new BigInteger(aucModulus.Reverse().Concat(new byte[] { 0 }).ToArray()) - 1).ToByteArray();
            Assert.Equal(129, aucBlock.Length);

            // The input is a one-byte block length followed by the block.
            byte[] aucPlain = new rsa_crypto().DoRSADecrypt(new[] { (byte) aucBlock.Length }.Concat(aucBlock).ToArray());

            // Drop the top (sign) byte and the four padding bytes below it, then reverse
            Assert.Equal(aucBlock.Take(aucBlock.Length - 5).Reverse(), aucPlain);
            // A last block too short to hold the padding adds nothing
            Assert.Equal(aucPlain, new rsa_crypto().DoRSADecrypt(new[] { (byte) aucBlock.Length }.Concat(aucBlock).Concat(new byte[] { 1, 1 }).ToArray()));
        }

        [Fact]
        public void Rules_Versions()
        {
            Rules rules = new Rules();
            int[] ver = { 9, 9, 9, 9 };

            // Empty or non-numeric parts read as 0, so "1..x.3" gives 1, 0, 0, 3.
            rules.ExtractVersionNo("1..x.3", ref ver);
            Assert.Equal(new[] { 1, 0, 0, 3 }, ver);
            // Parts past the fourth are ignored.
            rules.ExtractVersionNo("0.9.0.7.5", ref ver);
            Assert.Equal(new[] { 0, 9, 0, 7 }, ver);

            rules.IncreaseVersionNo(ref ver);
            Assert.Equal(new[] { 0, 9, 0, 8 }, ver);
            ver = new[] { 1, 2, 0xff, 0xff };
            rules.IncreaseVersionNo(ref ver);
            Assert.Equal(new[] { 1, 3, 0, 0 }, ver);
        }

        [Fact]
        public void Rules_FileTypeFromSize()
        {
            Rules rules = new Rules();

            Assert.Equal(eModules.MOD_FPGA, rules.DetectFileTypeFromSize(rules.GetFPGABinSize()));
            Assert.Equal(eModules.MOD_KERNEL, rules.DetectFileTypeFromSize(2 * 1024 * 1024));
            Assert.Equal(eModules.MOD_OTHERS, rules.DetectFileTypeFromSize(1048576));    // bounds are exclusive
            Assert.Equal(eModules.MOD_OTHERS, rules.DetectFileTypeFromSize(100));
        }

        [Fact]
        public void Rules_Groups()
        {
            Rules rules = new Rules();

            // Version 0x00010500 maps to group 21, and group 21 maps back to 5.
            Assert.Equal(eGroups.GROUP_21, rules.GetGroupFromDefaultVer(0x00010500));
            Assert.Equal(eGroups.GROUP_5, rules.GetGroupFromDefaultVer(0x03220500));
            Assert.Equal(eGroups.GROUP_1, rules.GetGroupFromDefaultVer(0x00012000));    // 48 is no group
            Assert.Equal(5, rules.GetDefaultVerFromGroup(eGroups.GROUP_21));
            // An unknown group gives 1.
            Assert.Equal(1, rules.GetDefaultVerFromGroup((eGroups) 40));
        }

        [Fact]
        public void Rules_ConfigLines()
        {
            Rules rules = new Rules();

            Assert.Equal("Kernel", rules.GetTitleString(rules.MakeTitleString("Kernel")));
            Assert.True(rules.IsTitleString("[Kernel]"));
            Assert.Equal("Notice", rules.GetUsrMsgTitleString(rules.MakeUserMsgTitleString("Notice")));
            Assert.True(rules.IsUserMsgTitleString("<Notice>"));
            Assert.True(rules.IsCommentString(rules.MakeCommentString("x")));
            Assert.False(rules.IsTitleString(""));
            Assert.Equal("a.bin", rules.GetFilePathString(rules.MakeFilePathString("a.bin")));
            Assert.True(rules.IsFilePathString("file=a.bin"));
            // The key is matched with its case.
            Assert.False(rules.IsFilePathString("File=a.bin"));
            Assert.Equal("1.0.0.2", rules.GetVersionString("ver=1.0.0.2"));
            Assert.True(rules.IsVersionString(rules.MakeVersionString("1")));
            Assert.Equal("5", rules.GetGroupString("group=5"));
            Assert.True(rules.IsGroupString(rules.MakeGroupString("5")));
            // The second '.' in "1.2.3" is at index 3; the result is -1 when there are too few.
            Assert.Equal(3, rules.GetIndexOfNthChar(2, '.', "1.2.3"));
            Assert.Equal(-1, rules.GetIndexOfNthChar(3, '.', "1.2"));

            string pcConfig = "; [not a module]\n[Kernel]\nfile=k.bin\n\n<Notice>\n[FS]\nver=1.0.0.1\n";
            // Only the [Kernel] and [FS] titles count; the title on the line starting with ";" and
            // the <Notice> line do not.
            Assert.Equal(2, rules.GetModuleCount(new StreamReader(new MemoryStream(rules.GetByteFromString(pcConfig)))));
        }
    }
}
