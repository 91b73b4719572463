/*
 * Serves device requests for the native message processor, most taking a JObject of parameters and
 * returning a JObject. Display and printer output run as cmd.exe child processes, each waited on
 * for at most five seconds. The card read passes to ReadCC, and printer listing queries the print
 * spooler, System.Drawing and WMI. The scale request builds one Scale on first use and keeps it in
 * a static field. Its event handler and the request method share the static weight, error and
 * processed fields, so each request clears the flag before asking and then polls it.
 */
using System;
namespace NativeMessageProcessing
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing.Imaging;
    using System.Drawing.Printing;
    using System.IO.Ports;
    using System.Linq;
    using System.Management;
    using System.Printing;
    using System.Threading;
    using LeitorCC;
    using Fenribex.Pos.IPrinter;
    using NLog;

    public partial class Program
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static bool showDebugExtraInfo = false;
        /// <summary>
        /// A missing key yields def; a key present with a JSON null value yields a null string
        /// rather than def. Example: GetKey({"a":1}, "b", "x") returns "x", and GetKey({"a":1},
        /// "a") returns "1".
        /// </summary>
        private static string GetKey(JObject data, string key, string def = "") => (data[key] == null) ? def : data[key].Value<string>();

        public static string TestLogFile = @"e:\testOperation.txt";

        #region MessageProcessing Methods

        #region Display

        public static Display _display = null; 

        private static void PrintToPrinter(string tempFile, string port)
        {
            // Double quotes are stripped from the port and the file path so neither can close the
            // quotes placed around it. /C runs the print command and then ends cmd, and /d: names
            // the target device.
            var cmdArgs = $" /C print /d:\"{port?.Replace("\"", "")}\" \"{tempFile?.Replace("\"", "")}\"";
            if (logger.IsEnabled(LogLevel.Debug))
                logger.Log(LogLevel.Debug, "Print command: " + cmdArgs);
            ProcessStartInfo cmdStartInfo = new ProcessStartInfo("cmd.exe", cmdArgs);
            cmdStartInfo.CreateNoWindow = true;
            cmdStartInfo.UseShellExecute = false;
            Process cmdProcess = new Process();
            cmdProcess.StartInfo = cmdStartInfo;
            cmdProcess.Start();
            // The wait is capped at five seconds; ExitCode is read only if the process has exited
            // by then.
            cmdProcess.WaitForExit(5000);
            int exitCode = cmdProcess.HasExited ? cmdProcess.ExitCode : -1;
            cmdProcess.Close();
        }

        private static void PrintToDisplay(string text, string port)
        {
            // Text and port both go through EscapeCmd, so cmd metacharacters in them are taken
            // literally. Echo writes the text followed by a line break, and the redirection sends
            // that output to the port.
            var cmdArgs = $" /C echo {EscapeCmd(text)}>{EscapeCmd(port)}";
            ProcessStartInfo cmdStartInfo = new ProcessStartInfo("cmd.exe", cmdArgs);
            cmdStartInfo.CreateNoWindow = true;
            cmdStartInfo.UseShellExecute = false;
            Process cmdProcess = new Process();
            cmdProcess.StartInfo = cmdStartInfo;
            cmdProcess.Start();
            // This uses the same five-second cap as PrintToPrinter.
            cmdProcess.WaitForExit(5000);
            int exitCode = cmdProcess.HasExited ? cmdProcess.ExitCode : -1;
            cmdProcess.Close();
        }

        /// <summary>
        /// Puts a caret, cmd's escape character, before each of ^ &amp; | &lt; &gt; ( ) and the
        /// double quote. Null or empty input is returned unchanged. Example: "a&amp;b" becomes
        /// "a^&amp;b", and "^" becomes "^^".
        /// </summary>
        private static string EscapeCmd(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new System.Text.StringBuilder();
            foreach (char c in value)
            {
                if ("^&|<>()\"".IndexOf(c) >= 0) sb.Append('^');
                sb.Append(c);
            }
            return sb.ToString();
        }

        #endregion

        #region Cartao Cidadao

        public static JObject ReadCCCard(JObject data)
        {
            if (logger.IsEnabled(LogLevel.Debug))
                logger.Log(LogLevel.Debug, "Request CCard");

            JToken value;
            var readAddress = false;
            // Only the value 1 turns on the address read; a missing key or any other number leaves
            // it off, and a value that can't convert to int throws.
            if (data.TryGetValue("includeAddress", out value))
            {
                var v = value.Value<int>();
                if (v == 1) readAddress = true;
            }

            // FromObject turns the public properties of the returned Citizen into JSON fields.
            return JObject.FromObject(ReadCC.ReadCCT(readAddress));
        }

        #endregion

        #region Scale

        public static Scale _scale = null;

        private static decimal _scaleWeight = 0;
        private static int _scaleError = 0;
        private static bool _scaleProcessed = false;

        public static JObject ScaleRequestMeasure(JObject data)
        {
            JToken value;
            // The defaults of 1000 ms and 3 tries give a wait of up to 3 s. With delay 500 and
            // tries 4 the wait is up to 2 s, and with tries 0 nothing is waited for.
            int delay = 1000;
            if (data.TryGetValue("delay", out value))
            {
                delay = value.Value<int>();
            }
            int tries = 3;
            if (data.TryGetValue("tries", out value))
            {
                tries = value.Value<int>();
            }
            JObject scaleInfo = data["scaleInfo"].Value<JObject>();
            // The Scale and its port are built only on the first call, and later calls ignore any
            // new scaleInfo. Parity, baud rate, data bits and stop bits are read as strings and
            // parsed with int.Parse, while fluxControl is read directly as an int.
            if (_scale == null)
            {
                _scale = new Scale(scaleInfo.Value<string>("reference"),
                    new SerialPort()
                    {
                        PortName = scaleInfo.Value<string>("port"),
                        Parity = (Parity)int.Parse(scaleInfo.Value<string>("parity")),
                        BaudRate = int.Parse(scaleInfo.Value<string>("baudRate")),
                        DataBits = int.Parse(scaleInfo.Value<string>("dataBits")),
                        StopBits = (StopBits)int.Parse(scaleInfo.Value<string>("stopBits")),
                        Handshake = (Handshake)scaleInfo.Value<int>("fluxControl"),
                        ReadTimeout = 10000
                    });
            }
            // The handler is removed before it is added, so it runs once for each reading however
            // many requests came before.
            _scale.OnDataReceived -= _scale_OnDataReceived;
            _scale.OnDataReceived += _scale_OnDataReceived;
            if (logger.IsEnabled(LogLevel.Debug))
                logger.Log(LogLevel.Debug, "Request Scale Weight");
            _scaleProcessed = false;
            // The status this returns is not checked here. With no matching scale plugin it
            // returns ERROR, no reading arrives, and the loop below runs through every try.
            _scale.RequestWeight();
            // The flag is checked before each sleep, so the wait ends at the first delay boundary
            // after a reading. Example: with the defaults, a reading that arrives at 1.2 s is
            // returned at about 2 s.
            while (!_scaleProcessed && tries > 0)
            {
                System.Threading.Thread.Sleep(delay);
                tries--;
            }
            // Success tells whether a reading arrived in time; if none did, the weight and error
            // from the previous reading, or 0 initially, are returned with success false.
            return new JObject
            {
                { "success", _scaleProcessed },
                { "quantity", _scaleWeight },
                { "error", _scaleError }
            };
        }

        /// <summary>
        /// Stores the latest reading in static fields that ScaleRequestMeasure reads after its
        /// wait.
        /// </summary>
        private static void _scale_OnDataReceived(SerialPort serialPort, decimal quantity, int error)
        {
            _scaleWeight = quantity;
            _scaleError = error;
            // ScaleRequestMeasure clears this flag before each request, so each waits for its own
            // reading.
            _scaleProcessed = true;
            if (logger.IsEnabled(LogLevel.Debug))
                logger.Log(LogLevel.Debug, $"Scale Weight response qtd:{quantity}  error:{error}");
        }

        #endregion

        #region Appsettings Key

        /// <summary>
        /// Builds a new reader for each lookup and passes it to the overload below.
        /// </summary>
        private static string getAppSetting(string k)
        {
            System.Configuration.AppSettingsReader appReader = new System.Configuration.AppSettingsReader();

            return getAppSetting(appReader, k);
        }

        /// <summary>
        /// Any exception from GetValue, such as the one thrown for a missing key, gives back "", so
        /// a missing setting and an empty one look the same to callers.
        /// </summary>
        private static string getAppSetting(System.Configuration.AppSettingsReader r, string k)
        {
            try
            {
                return (string)r.GetValue(k, typeof(string));
            }
            catch (Exception)
            {
            }
            return "";
        }

        #endregion

        #region Printers

        /// <summary>
        /// Lists the local and connected queues of the print spooler. Any spooler failure is
        /// swallowed, and the result then holds an empty printers array.
        /// </summary>
        private static JObject GetInstalledPrinters(JObject data)
        {
            bool loadDetails = data["loadDetails"].Value<string>() == "true";
            PrinterSettings.StringCollection installedPrinters = PrinterSettings.InstalledPrinters;
            List<PrinterInfo> myPrinters = new List<PrinterInfo>();
            // GET PRINTERS FROM THE PRINT SPOOLER
            try
            {
                PrintServer printServer = new PrintServer();

                myPrinters = printServer.GetPrintQueues(new[]
                    { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .Select(r => new PrinterInfo {Name = r.Name, Description= r.Description, ShareName = r.ShareName, FullName = r.FullName, IsShared = r.IsShared, Port = r.Location })
                    .ToList();
            }
            catch 
            {
            }

            // The response holds the printers array and this machine's name.
            return new JObject { { "printers", JToken.FromObject(myPrinters) }, { "hostname", System.Environment.MachineName } };
        }

        /// <summary>
        /// Enumerates printer names through System.Drawing. When loadDetails is exactly the string
        /// "true", each name is looked up through WMI; otherwise only the name and the default flag
        /// are filled. The default printer comes from a new PrinterSettings, and if that throws,
        /// defaultPrinter stays "" and no entry is marked as default.
        /// </summary>
        private static JObject GetInstalledPrinters2(JObject data)
        {
            bool loadDetails = data["loadDetails"].Value<string>() == "true";
            PrinterSettings.StringCollection coll = System.Drawing.Printing.PrinterSettings.InstalledPrinters;
            List<PrinterInfo> myPrinters = new List<PrinterInfo>();
            string defaultPrinter = "";
            try
            {
                defaultPrinter = new PrinterSettings().PrinterName;
            }
            catch { }
            foreach (var r in coll)
            {
                if (loadDetails)
                {
                    myPrinters.Add(getPrinterDetails(r.ToString()));
                }
                else
                {
                    myPrinters.Add(new PrinterInfo { Name = r.ToString(), IsDefault = r.ToString() == defaultPrinter });
                }
            }
            return new JObject { { "printers", JToken.FromObject(myPrinters) }, { "hostname", System.Environment.MachineName } };
        }

        /// <summary>
        /// Serialized with JToken.FromObject, so each property name becomes a JSON key, and unset
        /// properties come out as null or false.
        /// </summary>
        private class PrinterInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string FullName { get; set; }
            public string ShareName { get; set; }
            public bool IsDefault { get; set; }
            public string Port { get; set; }
            public bool IsShared { get; set; }
        }

        private static PrinterInfo getPrinterDetails(string prnName)
        {
            string[] PrinterStatusMsg = new string[7] { "Other", "Unknown", "Idle", "Printing", "WarmUp", "Stopped Printing", "Offline" };
            string[] PrinterStateMsg = new string[25] { "Paused", "Error", "Pending Deletion", "Paper Jam", "Paper Out", "Manual Feed", "Paper Problem", "Offline", "IO Active", "Busy", "Printing", "Output Bin Full", "Not Available", "Waiting", "Processing", "Initialization", "Warming Up", "Toner Low", "No Toner", "Page Punt", "User Intervention Required", "Out of Memory", "Door Open", "Server_Unknown", "Power Save" };
            // Backslashes and single quotes are escaped for the WQL string literal. Example:
            // \\srv\P1 becomes \\\\srv\\P1.
            string queryString = "SELECT * FROM Win32_Printer WHERE Name='" + (prnName ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString);
            PrinterInfo res = new PrinterInfo { Name = prnName };
            try
            {
                // Copies fields from each matching WMI row. Any failure in the query or the casts
                // is caught, so the result always carries at least the name.
                foreach (ManagementObject printer in searcher.Get())
                {
                    uint printerState = (uint)printer.Properties["PrinterState"].Value;
                    ushort printerStatus = (ushort)printer.Properties["PrinterStatus"].Value;
                    res.Description = GetPropertyValue(printer.Properties["Description"]);
                    // The WMI boolean converts to "True" or "False", so it is lowercased before
                    // the compare; a missing value gives "" and so false.
                    res.IsDefault = GetPropertyValue(printer.Properties["Default"]).ToLower() == "true";
                    res.Port = GetPropertyValue(printer.Properties["PortName"]);
                }
            } catch  { }
            return res;
        }

        private static string GetPropertyValue(PropertyData data)
        {
            // Gives "" for both a missing property and a null value, so callers can call string
            // methods on the result without a null check.
            if (data == null || data.Value == null) return "";
            return data.Value.ToString();
        }
        #endregion
        #endregion
    }
}
