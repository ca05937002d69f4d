/********************************************************************
    DNGCamera.cs
    - Stand-in for the camera's text console, reached over TCP as
      through a serial-to-network bridge, so that DNGLoader can run
      on a machine without the camera. It keeps the environment in a
      file and takes, logs and checks commands; it flashes nothing.
    DNGCamera.exe <port> <env file> <fpga version>
*********************************************************************/

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DNGCamera
{
    static class Program
    {
        private const string pcPrompt = "DNG# ";

        internal static int Main(string[] args)
        {
            string pcEnvFile = args[1];
            Dictionary<string, string> env = File.ReadAllLines(pcEnvFile).Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            try {
                // One connection at a time; "reset" reboots and waits for the next, power off ends the program
                while (true) {
                    using (TcpClient client = listener.AcceptTcpClient()) {
                        try {
                            if (Serve(client.GetStream(), env, pcEnvFile, args[2])) {
                                return 0;
                            }
                        } catch (IOException e) {
                            Console.WriteLine("Connection lost: " + e.Message);
                        }
                    }
                }
            } finally {
                listener.Stop();
            }
        }

        static bool Serve(NetworkStream stream, Dictionary<string, string> env, string pcEnvFile, string pcFPGAVer)
        {
            string pcLine;

            Write(stream, pcPrompt);
            while ((pcLine = ReadLine(stream)) != null) {
                string[] pcWords = pcLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string pcAnswer = string.Empty, pcValue;

                Console.WriteLine(pcLine);
                if (pcWords.Length == 0) {
                } else if (pcWords[0] == "printenv" && pcWords.Length == 2) {
                    pcAnswer = env.TryGetValue(pcWords[1], out pcValue) ? pcWords[1] + "=" + pcValue : "## Error: \"" + pcWords[1] + "\" not defined";
                } else if (pcWords[0] == "setenv" && pcWords.Length > 2) {
                    env[pcWords[1]] = string.Join(" ", pcWords.Skip(2));
                } else if (pcWords[0] == "setenv" && pcWords.Length == 2) {
                    env.Remove(pcWords[1]);
                } else if (pcLine == "saveenv") {
                    File.WriteAllLines(pcEnvFile, env.Select(kv => kv.Key + "=" + kv.Value));
                } else if (pcLine == "fpgaupgrade Version") {
                    pcAnswer = pcFPGAVer;
                } else if (pcWords[0] == "loadr" && pcWords.Length == 3) {
                    byte[] aucData = ReadBytes(stream, Convert.ToInt32(pcWords[2], 16));
                    pcAnswer = "## Total Size = 0x" + string.Format("{0:X8}", aucData.Length) + " = " + aucData.Length +
                               " Bytes, CRC32 = 0x" + string.Format("{0:X8}", Crc32.HashToUInt32(aucData));
                    Console.WriteLine(pcAnswer);
                } else if (pcLine.StartsWith("nand scrub")) {
                    Write(stream, "Really scrub this NAND flash? <y/N>");
                    Console.WriteLine("confirm: " + BitConverter.ToString(ReadBytes(stream, 2)));
                } else if (pcLine == "reset") {
                    return false;
                } else if (pcLine == "pbloader exit") {
                    return true;
                } else if (!(pcWords[0] == "mw.b" || pcLine.StartsWith("nand erase") || pcLine.StartsWith("nand write") ||
                             pcLine == "fpgaupgrade Program" || pcLine == "pbloader start" || pcLine.StartsWith("pbloader trans"))) {
                    pcAnswer = "Unknown command";
                }
                // mw.b, nand erase and nand write reach here with an empty answer and change
                // nothing; on the camera they write memory and flash.
                Write(stream, (pcAnswer.Length > 0 ? pcAnswer + "\r\n" : string.Empty) + pcPrompt);
            }

            return false;
        }

        // A command line ends at "\n"; a "\r" before it is dropped, as the console takes either for Enter
        static string ReadLine(NetworkStream stream)
        {
            StringBuilder pcLine = new StringBuilder();
            int nByte;

            while ((nByte = stream.ReadByte()) != '\n') {
                if (nByte < 0) {
                    return null;
                }
                pcLine.Append((char) nByte);
            }

            return pcLine.ToString().Trim();
        }

        static byte[] ReadBytes(NetworkStream stream, int nLen)
        {
            byte[] aucData = new byte[nLen];

            for (int nPos = 0, nRead; nPos < nLen; nPos += nRead) {
                if ((nRead = stream.Read(aucData, nPos, nLen - nPos)) == 0) {
                    throw new IOException("The connection closed during a load.");
                }
            }

            return aucData;
        }

        static void Write(NetworkStream stream, string pcText)
        {
            byte[] aucText = Encoding.ASCII.GetBytes(pcText);
            stream.Write(aucText, 0, aucText.Length);
        }
    }
}
