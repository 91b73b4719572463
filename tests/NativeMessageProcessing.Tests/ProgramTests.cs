/*
 * Starts the host once as a separate mono process to check native-messaging framing over standard
 * input and output. It calls Program.ProcessMessage directly for the teste and ccreader jobs. The
 * ccreader tests hand over the card as a JSON file named by CC_CARD, which the LeitorCC stub
 * reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NativeMessageProcessing.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive; a
        /// read of 0 means the stream ended first.
        /// </summary>
        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        [Fact]
        public void MainAnswersAFramedMessageWhileStandardInputStaysOpen()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeMessageProcessing.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var host = Process.Start(start))
            {
                var message = Encoding.UTF8.GetBytes("{\"operation\":\"hello\"}");
                var input = host.StandardInput.BaseStream;
                // A frame is a 4-byte length in BitConverter's byte order, the same on both ends
                // here, followed by that many bytes of UTF-8 JSON.
                input.Write(BitConverter.GetBytes(message.Length), 0, 4);
                input.Write(message, 0, message.Length);
                input.Flush();

                var output = host.StandardOutput.BaseStream;
                // The reply comes back framed the same way, with the job's answer wrapped in a
                // data object.
                var length = BitConverter.ToInt32(ReadExactly(output, 4), 0);
                var reply = Encoding.UTF8.GetString(ReadExactly(output, length));
                // Input is closed only after the reply, so the host has to answer while input is
                // open and exit within ten seconds once it closes.
                input.Close();

                Assert.Equal("{\"data\":{\"success\":true,\"info\":\"hello\"}}", reply);
                Assert.True(host.WaitForExit(10000));
            }
        }

        [Fact]
        public void TesteReturnsASerializedTimedRecord()
        {
            // info holds a TimedRecord serialized as JSON; being a Tuple, its values appear as
            // Item1 to Item3.
            var reply = Program.ProcessMessage(new JObject { { "operation", "teste" } });

            var record = JObject.Parse(reply.Value<string>("info"));
            Assert.True(reply.Value<bool>("success"));
            Assert.Equal("abc", record.Value<string>("Item1"));
            Assert.True(record.Value<bool>("Item2"));
        }

        [Fact]
        public void CcreaderReturnsTheCardWithItsAddressOnlyWhenAsked()
        {
            // The card includes an address, which comes back only when includeAddress is 1; with
            // it missing or 0, Address is null.
            var card = Path.GetTempFileName();
            File.WriteAllText(card, "{\"DocumentNumber\":\"12345678\",\"FirstName\":\"Ana\",\"LastName\":\"Silva\",\"Address\":{\"Street\":\"Rua Direita\",\"Locality\":\"Lisboa\"}}");
            Environment.SetEnvironmentVariable("CC_CARD", card);

            var plain = Program.ProcessMessage(new JObject { { "operation", "ccreader" } });
            var withAddress = Program.ProcessMessage(new JObject { { "operation", "ccreader" }, { "includeAddress", 1 } });
            var withoutAddress = Program.ProcessMessage(new JObject { { "operation", "ccreader" }, { "includeAddress", 0 } });

            Assert.Equal("12345678", plain.Value<string>("DocumentNumber"));
            Assert.Equal("Ana", plain.Value<string>("FirstName"));
            Assert.Equal(JTokenType.Null, plain["Address"].Type);
            Assert.Equal("Lisboa", withAddress["Address"].Value<string>("Locality"));
            Assert.Equal(JTokenType.Null, withoutAddress["Address"].Type);
        }

        [Fact]
        public void CcreaderReportsAMissingOrInvalidCard()
        {
            Environment.SetEnvironmentVariable("CC_CARD", null);
            // Reader errors come back as a plain Exception with a text message: no card file (code
            // 1104 in the stub) gives "Could not read card", and text that is not JSON (1210)
            // gives "invalid card".
            Assert.Equal("Could not read card", Assert.Throws<Exception>(() => Program.ProcessMessage(new JObject { { "operation", "ccreader" } })).Message);

            var notACard = Path.GetTempFileName();
            File.WriteAllText(notACard, "not a card");
            Environment.SetEnvironmentVariable("CC_CARD", notACard);
            Assert.Equal("invalid card", Assert.Throws<Exception>(() => Program.ProcessMessage(new JObject { { "operation", "ccreader" } })).Message);
        }
    }
}
