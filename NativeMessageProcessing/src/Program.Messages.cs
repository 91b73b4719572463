/*
 * Runs as a native-messaging host that answers one request per process. Main reads a JSON message
 * from standard input, ProcessMessage dispatches on its "operation" field, and Write sends the
 * reply back on standard output behind a four-byte little-endian length. The handlers here cover
 * shutdown and restart, plain, fiscal and PDF printing, and customer-display output, and each
 * answers with "success" and "info" fields. Printing handlers first stage content in a temp file
 * named by GetTempFilename and pass its path on. The display object lives in the static _display
 * field, so one serial connection is built once and reused; the process-exit handler clears it and
 * _scale. The test methods push canned messages straight into ProcessMessage without using stdin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using Fenribex.Pos.IPrinter;
using Fenribex.Pos.IPrinter.Models;
using Fenribex.Pos.IScale;
using Newtonsoft.Json.Linq;
using NLog;
using System.Drawing.Printing;
using System.Threading;
using Newtonsoft.Json;
using PdfiumViewer;

namespace NativeMessageProcessing
{
    public partial class Program
    {
        /// <summary>
        /// Sends the card-reader request through the normal dispatcher without stdin and discards
        /// the reply.
        /// </summary>
        public static void testCCreader()
        {
            ProcessMessage(new JObject { { "operation", "ccreader" } });
        }

        /// <summary>
        /// Feeds a sample fiscal XML document to PrintFiscal as printerText. The optional fields
        /// are present but empty, and "cupom" and "viaestabelecimento" are numeric strings that
        /// PrintFiscal reads with Value&lt;int&gt;, so "0" becomes 0 and "1" becomes 1.
        /// </summary>
        public static void testPrintFiscal()
        {
            ProcessMessage(new JObject { { "operation", "printfiscal" },
                { "printer", "SwedaS300" },
                {
                    "printerText",
                    "" +
                "<CFe><infCFe Id=\"CFe35180311111111111111591234567890013891617669\" versao=\"0.06\" versaoDadosEnt=\"0.07\" versaoSB=\"000003\"><ide>" +
                "<cUF>35</cUF><cNF>161766</cNF><mod>59</mod><nserieSAT>123456789</nserieSAT><nCFe>001389</nCFe><dEmi>20180315</dEmi><hEmi>085811</hEmi><cDV>9</cDV><tpAmb>2</tpAmb><CNPJ>22222222222222</CNPJ><signAC>9d4c4eef8c515e2c1269c2e4fff0719d526c5096422bf1defa20df50ba06469a28adb25ba0447befbced7c0f805a5cc58496b7b23497af9a04f69c77f17c0ce68161f8e4ca7e3a94c827b6c563ca6f47aea05fa90a8ce3e4327853bb2d664ba226728fff1e2c6275ecc9b20129e1c1d2671a837aa1d265b36809501b519dbc08129e1c1d2671a837aa1d265b36809501b519dbc08129e1c1d2671a837aa1d265b36809501b519dbc08129e1c</signAC><assinaturaQRCODE>WABvhHT8J7FHR1IOiivIWONQe8Vyh6lPvx42gHcZwGuAzu9u8ob0Y4RJ+Zij8L32CsAeifpTlD+Cq4KSrjfSRPs41Fb/uIMQ9K0B+zef26sYsyrT4GJD2WFEPTWM/psj33MYahcZPCthzBWa+srx8nwd8qDbp0lg8GciWlvabC8iaZFQN0KDjU9FKvkpRdofWkAgXQ+9lvn50vwYk9qDbkn6jZFqhCQ+SzDBW+yc3UHmJZPUO8ezrtDsuXauN+o07T9pik0AEkvMK/kHhahFHZSULguzzB7HmJfV3Ub7H87U4puTgKjLXmULUeq7uxrN0YXnj9ZzcHSCn01Rgh5FxA==</assinaturaQRCODE><numeroCaixa>001</numeroCaixa></ide>" +
                "<emit><CNPJ>11111111111111</CNPJ><xNome>Estabelecimento de Teste 2</xNome><xFant>Estabelecimento Fantasia 2</xFant><enderEmit><xLgr>rua das flores</xLgr><nro>1005</nro><xCpl>frente</xCpl><xBairro>centro</xBairro><xMun>Sao Paulo</xMun><CEP>00000000</CEP></enderEmit><IE>111111111111</IE><cRegTrib>3</cRegTrib><indRatISSQN>N</indRatISSQN></emit>" +
                "<dest><CPF>11111111111</CPF></dest><det nItem=\"1\"><prod><cProd>106003</cProd><xProd>Omelete Mista</xProd><NCM>21069090</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>9.50</vUnCom><vProd>9.50</vProd><indRegra>A</indRegra><vItem>9.50</vItem></prod>" +
                "<imposto><vItem12741>0.95</vItem12741><ICMS><ICMS00><Orig>0</Orig><CST>90</CST><pICMS>3.00</pICMS><vICMS>0.28</vICMS></ICMS00></ICMS><PIS><PISAliq><CST>01</CST><vBC>9.50</vBC><pPIS>0.0200</pPIS><vPIS>0.19</vPIS></PISAliq></PIS>" +
                "<COFINS><COFINSAliq><CST>01</CST><vBC>9.50</vBC><pCOFINS>0.0200</pCOFINS><vCOFINS>0.19</vCOFINS></COFINSAliq></COFINS></imposto></det><det nItem=\"2\"><prod><cProd>106002</cProd>" +
                "<xProd>Omelete Queijo</xProd><NCM>21069090</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>9.50</vUnCom><vProd>9.50</vProd><indRegra>A</indRegra><vItem>9.50</vItem></prod>" +
                "<imposto><vItem12741>0.95</vItem12741><ICMS><ICMS00><Orig>0</Orig><CST>90</CST><pICMS>3.00</pICMS><vICMS>0.28</vICMS></ICMS00></ICMS><PIS><PISAliq><CST>01</CST><vBC>9.50</vBC><pPIS>0.0033</pPIS><vPIS>0.03</vPIS></PISAliq></PIS>" +
                "<COFINS><COFINSAliq><CST>01</CST><vBC>9.50</vBC><pCOFINS>0.0000</pCOFINS><vCOFINS>0.00</vCOFINS></COFINSAliq></COFINS></imposto></det><total><ICMSTot><vICMS>0.56</vICMS><vProd>19.00</vProd><vDesc>0.00</vDesc>" +
                "<vPIS>0.22</vPIS><vCOFINS>0.19</vCOFINS><vPISST>0.00</vPISST><vCOFINSST>0.00</vCOFINSST><vOutro>0.00</vOutro></ICMSTot><vCFe>19.00</vCFe><vCFeLei12741>1.90</vCFeLei12741></total>" +
                "<pgto><MP><cMP>01</cMP><vMP>19.00</vMP></MP><vTroco>0.00</vTroco></pgto><infAdic><infCpl>Informacoes dos Tributos Totais Incidentes" + Environment.NewLine +
                "" + Environment.NewLine + "(Lei Federal 12.741 /2012) 1,90</infCpl></infAdic></infCFe><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>" +
                "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" /><SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\" />" +
                "<Reference URI=\"#CFe35180311111111111111591234567890013891617669\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /><Transform " +
                "Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" /></Transforms><DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\" /><DigestValue>+5/vZlDwXyQ0Dbi3SroKO+DEaEXgUV/KzvmfEHOIO3s=</DigestValue></Reference></SignedInfo>" +
                "<SignatureValue>HVbrswP63uVxT3AQzMm9E/lnxpXKbGOU/otI1wc9WSVnHptHsITmndUlLYNn6maJu+wI+IyvzxolerX+gwqJbRoc4WKFUVAqlqQ1CARkqf3aXhuU/giFPB9HWG247fUi7Xia+nsZ5VD9Vd3fjTZ2WG1HlATIGIjY66d6PZD8Gs9bzcc1Q00T2gHp8vR4VEyZj7u3h3AsE3gF+zcEB8MPhXXY/sZLEhDeRVjjdLu3ywYaiXN+c7+ceMVZKHJjhV1HR8leYA7zilvDUjQre6d6mcargMqM8t9xpDi5qD3aJaEqm/IRBOTX6CgOAIWWdq5ktTmLTr7hNl5IFRKUndLZdA==</SignatureValue>" +
                "<KeyInfo><X509Data><X509Certificate>MIICyTCCAbGgAwIBAgIIRnCwxWCeiIQwDQYJKoZIhvcNAQELBQAwDjEMMAoGA1UEBhMDU0FUMB4XDTE0MDgyNzIwMDczNFoXDTE2MDgxNjIwMDczNFowDjEMMAoGA1UECwwDU0FUMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmFY01qkyoCa+nIzRDoz3B9qddBq6ALZpSWAkCsbocWQKgwk4cXmpJJfV9WKT0o+m8Q0q/WpauXri+k0e4/JcbtbaKWvKQo0sNyOzvdVEcYrtK0Syy8uDEnfkzYerhTMdZIM1qH3+QRrzZB5BkuaP6D1DiUzZZV+uU3Qn5xMD+haJY9RyyAnw8ZDldYePa+PcZ9TIuycu111Smp4hpRrtzkUHayfOu2z1J2GOfgWTGZeiWoZNwe0B+cq/ecOETcC5mRzw3PK6OM0dar5vTim4BPKgw87U4davGOnF8SIZJQPzMWZ0us7mb3MaO+dOt/wHPIgBFUX79mKyuSCUtrDqJwIDAQABoyswKTAnBgNVHREEIDAeoBwGCCsGAQUFBwgFoBAMDnd3dy5zYXQuY29tLmJyMA0GCSqGSIb3DQEBCwUAA4IBAQBf20xOK0g53i2XMV2jrMy4lnZVbvNo7J/y/D/uPZfkcsCZPlLNFDC2xWlX1gX+HKdkd4ip7yWcKa9lIneoasMBBdTSwEP6yhMfjtQp9Ves027wVQ9L375o9PvbqRZwyYGPC7cA+HCHBWicZs/dPQ5yrNRNrKfyPGWNIZjZsP9fS0yGFs9EI/G6y8VjT88Ha/2fU+XF8QvF/p5360tW2YltxZYYwd7vVtYX39z/A4mRNKE1nrY06jjyFfOLCa6pSc5LiL3YN/SAGOXMSQqzSk0lj5Jk8ZcJR8ZQMWwqfrOtKJ4Q4+2DK8k5a4jucdyyHHgtuUzetDLRM8PgzpSKWUv1</X509Certificate></X509Data></KeyInfo></Signature>" +
                "</CFe>"
                }
                , {"autorization", "" },
                { "cid", ""},
                { "csc", ""},
                { "cupom", "0" },
                { "recto", "15/03/2018 08:58:11" },
                { "viaestabelecimento", "1" }
            });
        }

        /// <summary>
        /// Uses method "normal", so SendDataToDisplay takes the SerialPort path. The displayInfo
        /// values are strings that it runs through int.Parse and casts to enums, so "0" parity is
        /// Parity.None and "1" stopBits is StopBits.One. Only fluxControl is a JSON number, read
        /// with Value&lt;int&gt;.
        /// </summary>
        public static void testDisplay()
        {
            ProcessMessage(new JObject { { "operation", "display" }, { "displayInfo", new JObject { { "baudRate", "9600" }, { "dataBits", "8" }, { "finalText", "teste               fim                 " }, { "fluxControl", 0 }, { "hardwareCode", "TESTE" }, { "hardwareName", "teste" }, { "hardwareType", "DI" }, { "initialText", "teste               inicio              " }, { "initializer", "" }, { "parity", "0" }, { "port", "COM3" }, { "reference", "" }, { "stopBits", "1" }, { "terminator", "" } } }, { "text", "teste2              inicio              " }, { "method", "normal" } });
        }

        /// <summary>
        /// Builds a scale request whose scaleInfo has the same layout as displayInfo, plus delay
        /// and tries values as strings.
        /// </summary>
        public static void testScale()
        {
            ProcessMessage(new JObject { { "operation", "scale" }, { "scaleInfo", new JObject { { "baudRate", "9600" }, { "dataBits", "8" }, { "finalText", "" }, { "fluxControl", 0 }, { "hardwareCode", "SCALE" }, { "hardwareName", "SCALE" }, { "hardwareType", "SC" }, { "initialText", "teste               inicio              " }, { "initializer", "" }, { "parity", "0" }, { "port", "COM1" }, { "reference", "Dibal/Tisa" }, { "stopBits", "1" }, { "terminator", "" } } }, { "delay", "1000" }, { "tries", "10" } });

        }

        /// <summary>
        /// Handles a single request and then returns, so each message needs a new process. Any
        /// exception from Read or a handler is caught at the bottom and only logged at debug level,
        /// so a failed request writes nothing to stdout.
        /// </summary>
        public static void Main(string[] args)
            {

                // Only the exact string "true" enables OperationLog output. Any other value or a
                // missing setting leaves it off.
                if (getAppSetting("DEBUG-INFO") == "true") { showDebugExtraInfo = true; }

                if (logger.IsEnabled(LogLevel.Debug)) { logger.Debug("Start"); }



                OperationLog("Add event", isDebug: true);

                // Registers the cleanup that clears the static device fields when the process
                // ends.
                AppDomain.CurrentDomain.ProcessExit +=
                    new EventHandler(CurrentDomain_ProcessExit);

                try
                {
                    OperationLog("Read data", isDebug: true);
                    // Read throws when the input has no "{\"operation" marker. That exception
                    // lands in the catch below.
                    var data = Read();
                    if (data != null)
                    {
                        OperationLog("process message", isDebug: true);
                        var result = ProcessMessage(data);

                        // A reply is framed and written only when the handler returned an object.
                        // Handlers that throw never get here.
                        if (result != null) { Write(result); }


                        if (logger.IsEnabled(LogLevel.Debug)) { logger.Debug("Finished"); }
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Debug)) { logger.Debug("Error {0}", e.Message); }
                }
            }

        /// <summary>
        /// Drops the references to the shared display and scale objects. It does not call any close
        /// or dispose method on them.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            _display = null;
            _scale = null;
        }

        /// <summary>
        /// Dispatches on data["operation"]. A message without that key fails with a null
        /// dereference that propagates to the caller. Unknown operation names still answer success
        /// true and echo the name back.
        /// </summary>
        public static JObject ProcessMessage(JObject data)
        {
            OperationLog("get operation", isDebug: true);
            var operation = data["operation"].Value<string>();


            if (logger.IsEnabled(LogLevel.Debug)) { logger.Log(LogLevel.Debug, $"Message: {operation}"); }

            switch (operation)
            {
                case "shutdown":
                    {
                        // Starts an immediate shutdown (/s with zero delay) and replies at once,
                        // without waiting for the started process.
                        Process.Start("shutdown", " /s /t 0");
                        return new JObject { { "success", true }, { "info", operation } };
                    }
                case "restart":
                    {
                        // Same as shutdown but with /r, which reboots instead of powering off.
                        Process.Start("shutdown", " /r /t 0");
                        return new JObject { { "success", true }, { "info", operation } };
                    }
                case "printerList":
                    {
                        return GetInstalledPrinters(data);
                    }
                case "printPdf":
                    {
                        return PrintPdf(data);
                    }
                case "print":
                    {
                        return PrintNormal(data);
                    }
                case "printfiscal":
                    {
                        return PrintFiscal(data);
                    }
                case "display":
                    {
                        return SendDataToDisplay(data);
                    }
                case "ccreader":
                    {
                        return ReadCCCard(data);
                    }
                case "scale":
                    {
                        return ScaleRequestMeasure(data);
                    }
                // Diagnostic path that blocks for five seconds and then returns a serialized
                // TimedRecord. It is useful for checking how the caller handles a slow reply.
                case "teste":
                    {
                        Thread.Sleep(5000);
                        var timedRecord = new TimedRecord<string, bool, DateTime>("abc", true, DateTime.Now);
                        return new JObject { { "success", true }, { "info", JsonConvert.SerializeObject(timedRecord) } };
                    }
                default:
                    {
                        return new JObject { { "success", true }, { "info", operation } };
                    }
            }


        }

        /// <summary>
        /// Extracts the fiscal fields, writes printerText to a temp file, and passes that path as
        /// XmlPath to the fiscal printer named by "printer". Missing optional keys fall back to ""
        /// or 0, but "printer" and "printerText" are required; without them the catch reports
        /// failure. Endereco is always sent as true.
        /// </summary>
        public static JObject PrintFiscal(JObject data)
        {
            // Created before the try so the catch block and the final return always have an
            // object. If PrintDocument throws, this initial instance is what gets marked failed.
            PrintResponse resp = new PrintResponse();
            try
            {
                var printerName = data["printer"].Value<string>();

                var printerText = data["printerText"].Value<string>();
                var authorization = data["autorization"] == null ? "" : data["autorization"].Value<string>();
                var cid = data["cid"] == null ? "" : data["cid"].Value<string>();
                var csc = data["csc"] == null ? "" : data["csc"].Value<string>();
                // An absent key gives 0, while a present non-numeric string such as "abc" makes
                // Value<int> throw and is reported as a failure.
                var cupom = data["cupom"] == null ? 0 : data["cupom"].Value<int>();

                var recto = data["recto"] == null ? "" : data["recto"].Value<string>();
                var viaEstabelecimento = data["viaestabelecimento"] == null ? 0 : data["viaestabelecimento"].Value<int>();

                // The document is handed over as a file path, not as a string, so the text is
                // written to a temp file first.
                var txtFile = CreateTxtFile(printerText);

                var print = new PrintFiscal(printerName);

                resp = print.PrintDocument(new PrintXmlRequest
                {                    
                    Authorization = authorization,
                    CidToken = cid,
                    Csc = csc,
                    Cupom = cupom,
                    Endereco = true,
                    Recto = recto,
                    ViaEstabelecimento = viaEstabelecimento,
                    XmlPath = txtFile
                });
            }
            catch (Exception er)
            {
                resp.Success = false;
                resp.ReturnDescription = er.Message;
                logger.Log(LogLevel.Error, er.Message);
            }

            return new JObject { { "success", resp.Success }, { "info", resp.ReturnDescription } };
        }

        /// <summary>
        /// Prints raw text by writing it to a temp file and sending that file to PrintToPrinter.
        /// Both fields are read before the try, so a missing "printer" or "printerText" throws out
        /// to Main instead of producing a failure reply.
        /// </summary>
        public static JObject PrintNormal(JObject data)
        {
            string txtFile = "";
            var printerName = data["printer"].Value<string>();
            var printerText = data["printerText"].Value<string>();
            var errorText = "";

            try
            {
                txtFile = CreateTxtFile(printerText);

                if (logger.IsDebugEnabled) { logger.Debug($"Print file: {txtFile}"); }
                PrintToPrinter(txtFile, printerName);
            }
            catch (Exception err)
            {
                errorText = err.Message;
            }

            // Success is true only when no exception message was captured. "info" always carries
            // the temp file path, which is still empty if CreateTxtFile itself failed.
            return new JObject { { "success", string.IsNullOrWhiteSpace(errorText) }, { "info", $"print status - file={txtFile}" } };
        }

        /// <summary>
        /// Prints a PDF given either as base64 in "pdfResult" or as a download link in "pdfUrl".
        /// Every print setting comes from GetKey, which receives the message key and the matching
        /// app setting as its third argument. Any exception is logged through OperationLog and
        /// answered with success false.
        /// </summary>
        public static JObject PrintPdf(JObject data)
        {
            var operation = data["operation"].Value<string>();
            try
            {
                var printerName = data["printer"].Value<string>();
                string pdfFileName = GetTempFilename("pdf");
                var b64String = data["pdfResult"].Value<string>();
                var method = GetKey(data, "pdfPrintMethod", getAppSetting("PDF-PRINT-METHOD"));
                var prtMode = GetKey(data, "pdfPrintMode", getAppSetting("PRINT-MODE"));
                var paperSource = GetKey(data, "pdfPaperSource", getAppSetting("PRINT-PAPER-SOURCE"));
                var pageWidth = GetKey(data, "pdfPageWidth", getAppSetting("PAGESIZE-WIDTH"));
                var pageHeight = GetKey(data, "pdfPageHeight", getAppSetting("PAGESIZE-HEIGHT"));
                var pageMarginLeft = GetKey(data, "pdfMarginLeft", getAppSetting("MARGIN-LEFT"));
                var pageMarginRight = GetKey(data, "pdfMarginRight", getAppSetting("MARGIN-RIGHT"));
                var pageMarginTop = GetKey(data, "pdfMarginTop", getAppSetting("MARGIN-TOP"));
                var pageMarginBottom = GetKey(data, "pdfMarginBottom", getAppSetting("MARGIN-BOTTOM"));

                // When the value yields null, the PDF is downloaded from pdfUrl instead.
                if (b64String != null)
                {
                    OperationLog($"start save pdf:{pdfFileName}");
                    using (FileStream fs = File.Create(pdfFileName))
                    {
                        // Invalid base64 throws FormatException here, which the outer catch turns
                        // into a failure reply.
                        Byte[] newBytes = Convert.FromBase64String(b64String);
                        fs.Write(newBytes, 0, newBytes.Length);
                        fs.Close();
                    }

                    // Only the exact method name "PDFIUM" uses the PDF renderer with the page,
                    // margin and tray settings. Any other value falls back to PrintToPrinter,
                    // which ignores all of those settings.
                    if (method == "PDFIUM")
                        PrintToPdf(pdfFileName, printerName, prtMode: prtMode, paperSource: paperSource, pageWidth: pageWidth, pageHeight: pageHeight, pageMarginLeft: pageMarginLeft, pageMarginRight: pageMarginRight, pageMarginTop: pageMarginTop, pageMarginBottom: pageMarginBottom);
                    else
                    {
                        PrintToPrinter(pdfFileName, printerName);
                    }
                }
                else
                {
                    System.Net.WebClient webClient = new System.Net.WebClient();

                    var pdfUrl = data["pdfUrl"].Value<string>();
                    Uri pdfUri;
                    // Accepts only absolute http or https addresses, so relative paths and schemes
                    // such as file: are rejected before any download.
                    if (!Uri.TryCreate(pdfUrl, UriKind.Absolute, out pdfUri) ||
                        (pdfUri.Scheme != Uri.UriSchemeHttp && pdfUri.Scheme != Uri.UriSchemeHttps))
                    {
                        throw new ArgumentException($"Unsupported pdf url: {pdfUrl}");
                    }

                    byte[] pdfDownload = webClient.DownloadData(pdfUri);
                    webClient.Dispose();

                    File.WriteAllBytes(pdfFileName, pdfDownload);

                    // Downloaded files always go through PrintToPdf, whatever pdfPrintMethod says.
                    PrintToPdf(pdfFileName, printerName, prtMode: prtMode, paperSource: paperSource, pageWidth: pageWidth, pageHeight: pageHeight, pageMarginLeft: pageMarginLeft, pageMarginRight: pageMarginRight, pageMarginTop: pageMarginTop, pageMarginBottom: pageMarginBottom);
                }
            }
            catch (Exception e)
            {
                OperationLog($"{e.Message} - at:{DateTime.Now}");
                return new JObject { { "success", false }, { "info", operation } };
            }
            return new JObject { { "success", true }, { "info", operation } };
        }

        /// <summary>
        /// Writes text to the customer display. With method "cmd" it delegates to PrintToDisplay
        /// with only the port name. Any other method uses a lazily built Display over a SerialPort.
        /// There is no try block, so parse or port errors propagate to Main. Otherwise the reply is
        /// always success true.
        /// </summary>
        public static JObject SendDataToDisplay(JObject data)
        {
            var operation = data["operation"].Value<string>();
            var displayInfo = data["displayInfo"].Value<JObject>();
            var text = data["text"].Value<string>();
            var method = data["method"].Value<string>();


            if (method == "cmd")
            {
                PrintToDisplay(text, displayInfo.Value<string>("port"));
            }
            else
            {
                // The Display is built only on the first call in the process. Later calls reuse it
                // even if their displayInfo names a different port or baud rate.
                if (_display == null)
                {
                    // Numeric strings are cast straight to the port enums. For example, parity "2"
                    // becomes Parity.Even and stopBits "2" becomes StopBits.Two, while a
                    // non-numeric string makes int.Parse throw FormatException. ReadTimeout is 1
                    // millisecond.
                    _display = new Display(new SerialPort
                    {
                        PortName = displayInfo.Value<string>("port"),
                        Parity = (Parity)int.Parse(displayInfo.Value<string>("parity")),
                        BaudRate = int.Parse(displayInfo.Value<string>("baudRate")),
                        DataBits = int.Parse(displayInfo.Value<string>("dataBits")),
                        StopBits = (StopBits)int.Parse(displayInfo.Value<string>("stopBits")),
                        Handshake = (Handshake)displayInfo.Value<int>("fluxControl"),
                        ReadTimeout = 1
                    });
                }


                _display.SendToDisplay(text);

            }

            return new JObject { { "success", true }, { "info", operation } };
        }

        /// <summary>
        /// Writes a debug log line only when DEBUG-INFO turned on showDebugExtraInfo and the logger
        /// has debug enabled. Any exception from logging is swallowed, so diagnostics can never
        /// abort a request.
        /// </summary>
        public static void OperationLog(string message, bool isDebug = true)
        {
            try
            {
                if (!showDebugExtraInfo) { return; }

                if (logger.IsEnabled(LogLevel.Debug)) { logger.Debug(message); }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Collects stdin in chunks of up to 4096 bytes until the stream ends or no data arrives
        /// for 100 ms. It then decodes the text with Console.InputEncoding and parses JSON starting
        /// at the first "{\"operation". Everything before that marker, such as a binary length
        /// header, is discarded.
        /// </summary>
        public static JObject Read()
        {
            var stdin = Console.OpenStandardInput();
            var buffer = new byte[4096];
            var sb = new StringBuilder();
            var read = -1;

            using (Stream reader = stdin)
            {
                OperationLog("Start while", isDebug: true);
                while (true)
                {
                    // A fresh event and reader thread are made for every chunk. The thread writes
                    // the shared buffer and the read count, which the loop uses only after the
                    // event is signalled.
                    var gotInput = new AutoResetEvent(false);
                    var inputThread = new Thread(() =>
                    {
                        try
                        {
                            OperationLog("Start thread", isDebug: true);
                            read = reader.Read(buffer, 0, buffer.Length);
                            gotInput.Set();
                        }
                        catch (ThreadAbortException)
                        {
                            OperationLog("Abort thread", isDebug: true);
                            Thread.ResetAbort();
                        }
                    });
                    // Marking the thread as background keeps a Read that is still blocked from
                    // holding the process open after Main returns.
                    inputThread.IsBackground = true;
                    inputThread.Start();

                    // A gap of 100 ms without data counts as the end of the message. The blocked
                    // reader thread is aborted, and its handler calls ResetAbort so the abort does
                    // not propagate further.
                    if (!gotInput.WaitOne(100))
                    {
                        OperationLog("Abort thread timeout", isDebug: true);
                        inputThread.Abort();
                        break;
                    }

                    // A zero-byte read means standard input was closed by the sender.
                    if (read == 0)
                        break;

                    sb.Append(Console.InputEncoding.GetString(buffer, 0, read));
                    OperationLog("builder: " + sb.ToString(), isDebug: true);
                }
            }

            var str = sb.ToString();
            // The JSON must begin exactly with {"operation, with no whitespace before the key. If
            // the marker is missing, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            str = str.Substring(str.IndexOf("{\"operation"));

            OperationLog("Message: " + str, isDebug: true);

            return JsonConvert.DeserializeObject<JObject>(str);
        }

        /// <summary>
        /// The attribute's false argument makes callers get a compiler warning rather than an
        /// error.
        /// </summary>
        [Obsolete("reader.Read never stops reading when lenght=2048 and aplication freezes",false)]
        public static JObject Readold()
        {
            var stdin = Console.OpenStandardInput();
            var lengthBytes = new byte[4];

            OperationLog("Start stdin read", isDebug: true);
            stdin.Read(lengthBytes, 0, lengthBytes.Length);
            var length = BitConverter.ToInt32(lengthBytes, 0);
            OperationLog("Info lenght: " + length.ToString(), isDebug: true);


            var buffer = new char[length];

            using (var reader = new StreamReader(stdin))
            {

                var hasvalue = 1;
                OperationLog("while", isDebug: true);
                while (hasvalue >= 0)
                {
                    OperationLog("start peek", isDebug: true);
                    // Peek returns -1 when nothing more can be read, which ends the loop before
                    // any Read.
                    hasvalue = reader.Peek();
                    OperationLog("end peek:" + hasvalue.ToString(), isDebug: true);



                    if (hasvalue == -1)
                        break;

                    OperationLog("reader read", isDebug: true);
                    reader.Read(buffer, 0, buffer.Length);
                    OperationLog($"Message: {new string(buffer)}", isDebug: true);
                    // The loop always exits after one Read, however many characters that call
                    // returned.
                    break;

                }
            }
            OperationLog("finished while", isDebug: true);

            return JsonConvert.DeserializeObject<JObject>(new string(buffer));
        }
        /// <summary>
        /// Wraps the reply as {"data": ...}, serializes it without indentation, and prefixes the
        /// UTF-8 bytes with their count. The shifts write that count least significant byte first
        /// on any machine: a 300-byte body (0x012C) is preceded by 2C 01 00 00.
        /// </summary>
        public static void Write(JToken data)
        {
            var output = new JObject();

            output["data"] = data;

            byte[] bytes = Encoding.UTF8.GetBytes(output.ToString(Formatting.None));

            var stdout = Console.OpenStandardOutput();
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // Flushing before returning makes sure the reader receives the whole frame before the
            // process exits.
            stdout.Flush();
        }
        /// <summary>
        /// Returns a path like POStemp42.pdf in the user temp folder. Random.Next's upper bound is
        /// exclusive, so the number ranges from 0 to 9998.
        /// </summary>
        private static string GetTempFilename(string ext = "txt")
        {
            var rand = new Random().Next(0, 9999);

            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"POStemp{rand}.{ext}");
        }

        /// <summary>
        /// Writes the text plus a trailing newline to a new temp file and returns its path.
        /// StreamWriter with only a path overwrites any existing file.
        /// </summary>
        private static string CreateTxtFile(string textToPrint)
        {
            var txtFile = GetTempFilename("txt");

            System.IO.StreamWriter sw = new System.IO.StreamWriter(txtFile);

            sw.WriteLine(textToPrint);

            sw.Close();

            return txtFile;
        }

        /// <summary>
        /// Renders the PDF through the PDF renderer's PrintDocument and applies optional printer,
        /// tray, page size and margin settings before printing. Each group is applied only when all
        /// of its values parse as integers; otherwise the printer's defaults stay.
        /// </summary>
        private static void PrintToPdf(string fileName, string printerName, string prtMode, string paperSource, string pageWidth, string pageHeight, string pageMarginLeft, string pageMarginRight, string pageMarginTop, string pageMarginBottom)
        {

            var document = PdfDocument.Load(fileName);
            // "SHRINK-MARGIN" scales pages to fit inside the margins. Any other mode, including
            // null, crops at the margins.
            var printDocument = document.CreatePrintDocument(prtMode == "SHRINK-MARGIN" ? PdfPrintMode.ShrinkToMargin : PdfPrintMode.CutMargin);
            var printerSettings = new PrinterSettings();

            var tmpMargLeft = 0;
            var tmpMargRight = 0;
            var tmpMargTop = 0;
            var tmpMargBottom = 0;

            var tmpPageWidth = 0;
            var tmpPageHeight = 0;

            var tmpPaperSource = -1;

            // The printer name must be set before the tray check below, because PaperSources lists
            // the trays of the selected printer.
            if (!String.IsNullOrWhiteSpace(printerName))
            {
                printerSettings.PrinterName = printerName;
            }



            // The tray is chosen by index into that printer's paper sources. Out-of-range indexes
            // and non-numbers are ignored instead of throwing.
            if (Int32.TryParse(paperSource, out tmpPaperSource) && tmpPaperSource >= 0 && tmpPaperSource < printerSettings.PaperSources.Count)
            {
                printerSettings.DefaultPageSettings.PaperSource = printerSettings.PaperSources[tmpPaperSource];
            }


            // PaperSize uses hundredths of an inch, so width "300" and height "1100" give a 3 by
            // 11 inch page. The size is applied only when both values parse.
            if (Int32.TryParse(pageWidth, out tmpPageWidth) && Int32.TryParse(pageHeight, out tmpPageHeight))
            {
                PaperSize newSize = new PaperSize();
                newSize.Width = tmpPageWidth;
                newSize.Height = tmpPageHeight;
                printDocument.DefaultPageSettings.PaperSize = newSize;
                printerSettings.DefaultPageSettings.PaperSize = newSize;

            }
            // Assigned before the margins step, so the margins written below through
            // printDocument.PrinterSettings land on this same settings object.
            printDocument.PrinterSettings = printerSettings;

            if (Int32.TryParse(pageMarginLeft, out tmpMargLeft) && Int32.TryParse(pageMarginRight, out tmpMargRight) && Int32.TryParse(pageMarginTop, out tmpMargTop) && Int32.TryParse(pageMarginBottom, out tmpMargBottom))
            {
                // The Margins constructor takes left, right, top, bottom in that order, also in
                // hundredths of an inch. OriginAtMargins makes drawing coordinates start at the
                // top-left margin instead of the page corner.
                var pgm = new Margins(tmpMargLeft, tmpMargRight, tmpMargTop, tmpMargBottom);

                printDocument.OriginAtMargins = true;

                printDocument.DefaultPageSettings.Margins = pgm;
                printDocument.PrinterSettings.DefaultPageSettings.Margins = pgm;
            }


            printDocument.Print();

        }

    }
}
