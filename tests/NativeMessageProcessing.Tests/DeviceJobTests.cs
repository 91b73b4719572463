/*
 * Runs scale, display, shutdown and restart jobs against a serial port path that does not exist,
 * so every port fails to open and readings have to be injected by hand. The scale tests reach
 * Program's static _scale and the plug-in's private event through reflection to play the part of a
 * reading. The shutdown test reads the arguments that the stub commands append to the file named
 * by SHUTDOWN_LOG.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using Fenribex.Pos.IScale;
using Fenribex.Pos.IScale.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NativeMessageProcessing.Tests
{
    /// <summary>
    /// Mono never raises SerialPort.DataReceived and opens no pseudo-terminal, so the serial jobs
    /// are followed up to the port. Mono's SerialPort has no ReceivedBytesThreshold either, which
    /// the Basic plug-in sets before it opens the port.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// No device has this path, so every SerialPort built on it fails to open.
        /// </summary>
        const string NoSuchPort = "/dev/pos-no-such-port";

        /// <summary>
        /// Shape of the scaleInfo/displayInfo object the jobs read: most values are strings,
        /// fluxControl is a number, and reference carries the scale name in the scale job.
        /// </summary>
        static JObject PortSettings(string reference) => new JObject
        {
            { "port", NoSuchPort }, { "parity", "0" }, { "baudRate", "9600" }, { "dataBits", "8" },
            { "stopBits", "1" }, { "fluxControl", 0 }, { "reference", reference }
        };

        [Fact]
        public void ScaleFindsEachPluginByNameInAnyCase()
        {
            // Each name differs in case from a plug-in's ScaleName, yet resolves to the plug-in
            // whose name matches when case is ignored.
            foreach (var name in new[] { "BASIC", "dibal/tisa", "Toledo PR1" })
                Assert.Equal(name, new Scale(name, new SerialPort(NoSuchPort)).CurrentScale.ScaleName, ignoreCase: true);

            // Sorted ordinally so the check does not depend on the order the plug-ins are found
            // in, and exactly these three names must be present.
            Assert.Equal(new[] { "Basic", "Dibal/Tisa", "Toledo Pr1" }, new Scale("Basic", new SerialPort(NoSuchPort)).ScaleNames.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void ScaleRequestWeightReportsAnUnknownScaleOrAPortThatCannotOpen()
        {
            // An unknown name gives ERROR (3); the two plug-ins whose port cannot open give
            // LptNotFound (2), checked here through two of its aliases.
            Assert.Equal(ScaleStatus.ERROR, new Scale("Unknown", new SerialPort(NoSuchPort)).RequestWeight());
            Assert.Equal(ScaleStatus.NOT_CONFIGURED, new Scale("Dibal/Tisa", new SerialPort(NoSuchPort)).RequestWeight());
            Assert.Equal(ScaleStatus.ErrorScalePortNotAssigned, new Scale("Toledo Pr1", new SerialPort(NoSuchPort)).RequestWeight());
        }

        [Fact]
        public void ScaleWaitsTriesTimesDelayForANewReading()
        {
            // Each call waits up to tries × delay for a new reading, here 3 × 200 = 600 ms.
            JObject RequestWeight() => Program.ProcessMessage(new JObject { { "operation", "scale" }, { "scaleInfo", PortSettings("Toledo Pr1") }, { "delay", "200" }, { "tries", "3" } });
            // As if an earlier request had had its reading.
            typeof(Program).GetField("_scaleProcessed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            var watch = Stopwatch.StartNew();

            var reply = RequestWeight();

            // With no reading the job runs all three waits, at least 600 ms, and then answers
            // success false.
            Assert.True(watch.ElapsedMilliseconds >= 600);
            Assert.False(reply.Value<bool>("success"));

            // The plug-in reports a reading during the next wait, as its DataReceived handler would.
            var plugin = Program._scale.CurrentScale;
            // The plug-in's event backing field is read so the test can raise it as the plug-in
            // would; this needs a field-like event named OnDataReceived.
            var pluginEvent = (OnDataReceivedHandler)plugin.GetType().GetField("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            // Fires 100 ms in, inside the first 200 ms wait, with a null port and error 0, which
            // is Ok.
            new Thread(() => { Thread.Sleep(100); pluginEvent(null, 1.2345m, 0); }).Start();

            reply = RequestWeight();

            Assert.True(reply.Value<bool>("success"));
            // 1.2345 comes back as 1.235, so the quantity is rounded to three places with
            // midpoints away from zero; banker's rounding would give 1.234.
            Assert.Equal(1.235m, reply.Value<decimal>("quantity"));
            var hostEvent = (Delegate)typeof(Scale).GetField("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program._scale);
            // After two requests the host's event still holds one handler, so a request must not
            // subscribe again each time.
            Assert.Single(hostEvent.GetInvocationList());
        }

        [Fact]
        public void DisplayOnASerialPortThatCannotOpenStillAnswers()
        {
            // Reference is empty because no scale is involved; the reply is success even though
            // the text cannot reach the port.
            var reply = Program.ProcessMessage(new JObject { { "operation", "display" }, { "displayInfo", PortSettings("") }, { "text", "1 x Cafe" }, { "method", "serial" } });

            Assert.True(reply.Value<bool>("success"));
        }

        [Fact]
        public void ShutdownAndRestartRunTheSystemCommand()
        {
            // Shutdown and restart then run the stubs from stubs/bin.
            Stands.UseStubCommands();
            var log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", log);
            string[] WaitForLines(int count)
            {
                // Polls up to 100 × 100 ms, about ten seconds, since the command may finish after
                // ProcessMessage returns.
                for (int i = 0; i < 100 && File.ReadAllLines(log).Length < count; i++) Thread.Sleep(100);
                return File.ReadAllLines(log);
            }

            Program.ProcessMessage(new JObject { { "operation", "shutdown" } });
            // Waiting for the first line keeps the two commands' lines in call order.
            WaitForLines(1);
            Program.ProcessMessage(new JObject { { "operation", "restart" } });

            // These are Windows shutdown arguments: /s powers off, /r restarts, /t 0 means no
            // delay.
            Assert.Equal(new[] { "/s /t 0", "/r /t 0" }, WaitForLines(2));
        }
    }
}
