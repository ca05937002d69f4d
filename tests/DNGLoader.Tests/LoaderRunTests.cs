using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DNGLoader.Tests
{
    public class LoaderRunTests
    {
        [Fact]
        public void Main_UpgradesTheCameraStandInFromTheSamplePackage()
        {
            string pcDir = AppDomain.CurrentDomain.BaseDirectory;
            string pcEnv = Path.GetTempFileName();
            File.Copy(Path.Combine(pcDir, "camera.env"), pcEnv, true);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string pcPort = ((IPEndPoint) free.LocalEndpoint).Port.ToString();
            free.Stop();

            Thread camera = new Thread(() => DNGCamera.Program.Main(new[] { pcPort, pcEnv, "3345" }));
            camera.Start();
            for (int i = 0; ; i++) {
                try {
                    new TcpClient("127.0.0.1", int.Parse(pcPort)).Close();
                    break;
                } catch (SocketException) when (i < 100) {
                    Thread.Sleep(50);
                }
            }

            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Synchronized, since both threads write to the console.
            Console.SetOut(TextWriter.Synchronized(log));
            try {
                Assert.Equal(0, Program.Main(new[] { "127.0.0.1", pcPort, Path.Combine(pcDir, "sample.dng") }));
                Assert.True(camera.Join(10000));
            } finally {
                Console.SetOut(console);
            }

            // The camera got the kernel, the file system and the FPGA group that fits it
            foreach (string pcCRC in new[] { "2D57DE13", "5C7A0357", "33750DE2" }) {
                Assert.Contains("CRC32 = 0x" + pcCRC, log.ToString());
            }

            string[] pcSaved = File.ReadAllLines(pcEnv);
            Assert.Contains("header_ver=2", pcSaved);
            Assert.Contains("file_ver2=1.0.1.0", pcSaved);
            Assert.Contains("file_ver3=1.0.1.0", pcSaved);
            Assert.Contains("file_ver4=3.36.5.0", pcSaved);
            // 0x60 is 96 bytes.
            Assert.Contains("file_size4=00000060", pcSaved);   // the group that fits this camera
            File.Delete(pcEnv);
        }
    }
}
