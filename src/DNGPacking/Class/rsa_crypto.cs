using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Numerics;

namespace DNGPacking.Class
{
    class rsa_crypto
    {
        DispMsg mMsg = new DispMsg();

        private const string mstrPublicKey =
                 "<RSAKeyValue>" +
                 "<Modulus>r2npHXDNH87qcMruepxpA85HKFZeIXBnvh0DDau0dQ1efv8I6am4WZoqV2qKc6GYmD62N6t6AOxJZHKfhs94tQFTNaH3Kydxjs/QQagn11WRGnbtJhTjhWPS6DwBnfijkMwNBRfZKwNLZ+w0C55ZQx6a7CtlFj5T8vciDGmCF10=</Modulus>" +
                 "<Exponent>AQAB</Exponent>" +
                 "</RSAKeyValue>";

        /// <summary>
        /// Example: {0x01, 0x00} becomes {0x00, 0x01, 0x00}, which is 256.
        /// </summary>
        static BigInteger GetBig(byte[] data)
        {
            //This function converts a big endian byte array
            //to a positive BigInteger number (little endian).
            //A zero-byte is appended after reversing so that
            //the number is never treated as negative.

            byte[] orderedData = (byte[])data.Clone();
            Array.Reverse(orderedData);

            byte[] temp = new byte[orderedData.Length + 1];
            Array.Copy(orderedData, temp, orderedData.Length);
            return new BigInteger(temp);
        }

        static byte[] AddPadding(byte[] data)
        {
            //This function adds the required random padding to
            //encrypt a message. For now it adds just four bytes.

            byte[] padding = new byte[4];
            using (RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider())
            {
                rand.GetBytes(padding);
            }
            // Setting the top bit of the first padding byte keeps the padding prefix from being
            // all zero.
            padding[0] |= 0x80;

            byte[] result = new byte[data.Length + 4];
            Array.Copy(padding, result, 4);
            Array.Copy(data, 0, result, 4, data.Length);
            return result;
        }

        /// <summary>
        /// Keeps the first Length - 4 bytes; an input of four bytes or fewer gives none.
        /// </summary>
        static byte[] RemovePadding(byte[] data)
        {
            byte[] result = new byte[Math.Max(data.Length - 4, 0)];
            Array.Copy(data, result, result.Length);
            return result;
        }

        /// <summary>
        /// Input is a series of blocks, each a one-byte length followed by that many bytes. Every
        /// block is raised to the public exponent, stripped of its top byte and four padding bytes,
        /// reversed, and appended to the output.
        /// </summary>
        byte[] PublicDecrypt(byte[] DataToDec)
        {
            try
            {
                using (var RSA = new RSACryptoServiceProvider())
                {
                    RSA.FromXmlString(mstrPublicKey);
                    using (var buffer = new MemoryStream(DataToDec.Length))
                    {
                        int i = 0;
                        do
                        {
                            // The length prefix is a single byte, so a block holds at most 255
                            // bytes.
                            int len = DataToDec[i++];
                            // A prefix that runs past the end is cut down to the bytes that
                            // remain, so the loop still ends instead of reading past the array.
                            if (i + len > DataToDec.Length)
                            {
                                mMsg.DisplayErrMessage("RSA Public Decrypt", "The Header size is something wrong"
                                                        + Environment.NewLine + "Encrypted data size does not match with file information");
                                len = DataToDec.Length - i;
                            }
                            byte[] currentBlock = new byte[len];

                            Array.Copy(DataToDec, i, currentBlock, 0, len);
                            i += len;
                            //NOTE: I am intentionally not using Big Endian here.
                            //This is NOT the normal RSA.
                            BigInteger encryptedData = new BigInteger(currentBlock);

                            // The key is read again on every block; the result is the same each
                            // time.
                            var pub = RSA.ExportParameters(false);
                            BigInteger Exponent = GetBig(pub.Exponent);
                            BigInteger Modulus = GetBig(pub.Modulus);

                            var resultBig = BigInteger.ModPow(encryptedData, Exponent, Modulus);
                            // ToByteArray is little endian and may carry a trailing sign byte; the
                            // last byte is dropped before the padding is removed.
                            byte[] result = resultBig.ToByteArray();
                            byte[] tmp = new byte[result.Length - 1];
                            Array.Copy(result, tmp, tmp.Length);
                            // Removes the last four bytes of the little-endian value. After the
                            // reverse below, these are the leading bytes.
                            tmp = RemovePadding(tmp);
                            // Remove Big Endian.
                            //NOTE: I am intentionally not using Big Endian here.
                            //This is NOT the normal RSA.
                            Array.Reverse(tmp);
                            buffer.Write(tmp, 0, tmp.Length);
                            Array.Clear(tmp, 0, tmp.Length);
                            Array.Clear(currentBlock, 0, currentBlock.Length);
                        } while (i < DataToDec.Length);
                        return (buffer.ToArray());
                    }
                }
            }
            catch (CryptographicException e)
            {
                mMsg.DisplayException("RSA Public Decrypt", e);
                return null;
            }
        }

        #region Exposed methods
        public byte[] DoRSADecrypt(byte[] Data)
        {
            return PublicDecrypt(Data);
        }
        #endregion
    }
}
