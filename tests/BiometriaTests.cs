/*
 * Drives BiometriaDLL through IBiometria, with readers listed in UCBIO_DEVICES, finger bytes in a
 * temporary file named by UCBIO_FINGERS, and the card in UCBIO_CARD. The constructor sends Console
 * output to a StringWriter so the capture window's text can be checked. Dispose restores the
 * console, deletes the file and clears all three variables.
 */
using System;
using System.IO;
using System.Linq;
using Biometriadll;
using Xunit;

namespace Biometriadll.Tests
{
    // BiometriaDLL keeps its state in static fields and the stand-ins read the environment, so
    // xunit.runner.json turns parallel runs off; it also turns shadow copies off so that Mono
    // finds libUCBioBSP.so beside BiometriaDLL.dll.
    public class BiometriaTests : IDisposable
    {
        private readonly string fingers = Path.GetTempFileName();
        private readonly StringWriter window = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public BiometriaTests()
        {
            Console.SetOut(window);
            Environment.SetEnvironmentVariable("UCBIO_FINGERS", fingers);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            File.Delete(fingers);
            foreach (string name in new[] { "UCBIO_DEVICES", "UCBIO_FINGERS", "UCBIO_CARD" })
                Environment.SetEnvironmentVariable(name, null);
        }

        /// <summary>
        /// The second case lists another reader first, so the FOH02RF entry is found at a later
        /// position.
        /// </summary>
        [Theory]
        [InlineData("FOH02RF:0x13")]
        [InlineData("OTHER:0x11,FOH02RF:0x13")]
        public void GetBytesBio_ReturnsRecordWithChecksum(string devices)
        {
            Environment.SetEnvironmentVariable("UCBIO_DEVICES", devices);
            byte[] finger = Enumerable.Range(0, 1600).Select(i => (byte)(i * 7 + 3)).ToArray();
            File.WriteAllBytes(fingers, finger);
            IBiometria bio = new BiometriaDLL { Nome_empresa = "Empresa Teste", msg_saida = "Sair?" };

            // 305419896 is 0x12345678, which is why the first four bytes read 78 56 34 12.
            byte[] record = bio.getBytesBio("305419896");

            Assert.Contains("Empresa Teste", window.ToString());
            Assert.Contains("Sair?", window.ToString());
            // The 1600 finger bytes become two fingers of two 400-byte templates. That gives 56
            // leading bytes plus two blocks of 3 bytes and 800 template bytes: 56 + 803 + 803 =
            // 1662.
            Assert.Equal(1662, record.Length);
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 0x41 }, record.Take(5));
            Assert.Equal(DateTime.Now.Year, BitConverter.ToInt16(record, 8));
            Assert.Equal(new byte[] { 0x01, 0x20, 0x03 }, record.Skip(56).Take(3));
            Assert.Equal(finger.Take(800), record.Skip(59).Take(800));
            Assert.Equal(new byte[] { 0x01, 0x20, 0x03 }, record.Skip(859).Take(3));
            Assert.Equal(finger.Skip(800), record.Skip(862));
            // The checksum is the sum of every record byte modulo 256, written as two hex digits.
            Assert.Equal((record.Sum(b => b) % 256).ToString("X2"), bio.CheckSum8);
            Assert.Equal("", bio.msg_erro);
        }

        [Fact]
        public void GetBytesBio_FailsWithoutRecord()
        {
            IBiometria bio = new BiometriaDLL();

            // With UCBIO_DEVICES unset no reader is listed, so no window opens.
            Assert.Null(bio.getBytesBio("1"));
            Assert.Equal("Hadware não encontrado", bio.msg_erro);

            Environment.SetEnvironmentVariable("UCBIO_DEVICES", "FOH02CRF:0x1f");
            // The bad id throws before the window opens, as the empty window text shows.
            Assert.Throws<FormatException>(() => bio.getBytesBio("abc"));
            Assert.Equal("", window.ToString());

            Environment.SetEnvironmentVariable("UCBIO_FINGERS", null);
            // Without a fingers file the window is shown but counts as cancelled.
            Assert.Null(bio.getBytesBio("1"));
            Assert.NotEqual("", window.ToString());
            Assert.Equal("", bio.CheckSum8);
        }

        [Fact]
        public void CalculaCheckSum8_SumsBytesModulo256()
        {
            IBiometria bio = new BiometriaDLL();
            byte[] dados = { 200, 100 };
            string chk = null;

            bio.CalculaCheckSum8(ref dados, ref chk);
            // 200 + 100 = 300, and 300 mod 256 = 44, which is 0x2C.
            Assert.Equal("2C", chk);

            dados = null;
            bio.CalculaCheckSum8(ref dados, ref chk);
            Assert.Equal("", chk);
        }

        [Fact]
        public void GetCardNum_ReadsSerialOfCard()
        {
            IBiometria bio = new BiometriaDLL();
            Environment.SetEnvironmentVariable("UCBIO_DEVICES", "FOH02CRF:0x1f");

            Assert.Equal("", bio.GetCardNum());

            Environment.SetEnvironmentVariable("UCBIO_CARD", "123456789A");
            Assert.Equal("00078187493530", bio.GetCardNum());
        }
    }
}
