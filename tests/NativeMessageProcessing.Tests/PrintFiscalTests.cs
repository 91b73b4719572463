/*
 * Checks the printfiscal job on the SwedaS300, whose port is the file named by SI300_PORT. A
 * successful job writes a header line of the request's options followed by the XML document.
 * Failures come back as the printer's own messages.
 */
using System;
using System.IO;
using Fenribex.Pos.IPrinter.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NativeMessageProcessing.Tests
{
    public class PrintFiscalTests
    {
        /// <summary>
        /// The fields show up in the header as autorizacao, recto, cupom, cidtoken, csc and via;
        /// autorization is spelled as the job reads it.
        /// </summary>
        static JObject PrintFiscal(string printer) => Program.ProcessMessage(new JObject
        {
            { "operation", "printfiscal" }, { "printer", printer }, { "printerText", "<CFe><infCFe versao=\"0.06\"/></CFe>" },
            { "autorization", "AUT-7" }, { "cid", "CID-3" }, { "csc", "CSC-9" }, { "cupom", "1" },
            { "recto", "15/03/2018 08:58:11" }, { "viaestabelecimento", "2" }
        });

        [Fact]
        public void PrintfiscalPrintsTheDocumentWithItsOptionsOnTheSweda()
        {
            var port = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("SI300_PORT", port);

            var reply = PrintFiscal("SwedaS300");

            Assert.True(reply.Value<bool>("success"));
            var printed = File.ReadAllText(port);
            // endereco=1 appears although the request carries no such field.
            Assert.StartsWith("SI300 XML autorizacao=AUT-7 recto=15/03/2018 08:58:11 cupom=1 cidtoken=CID-3 csc=CSC-9 via=2 endereco=1\n", printed);
            Assert.Contains("<CFe><infCFe versao=\"0.06\"/></CFe>", printed);
        }

        [Fact]
        public void PrintfiscalReportsThePrintersErrors()
        {
            // With no SI300_PORT the printer cannot be reached, whereas an unknown printer name
            // fails earlier, when its interface is set up.
            Environment.SetEnvironmentVariable("SI300_PORT", null);
            var noPort = PrintFiscal("SwedaS300");
            Assert.False(noPort.Value<bool>("success"));
            Assert.Equal("Erro: Sem comunicação com a Impressora", noPort.Value<string>("info"));

            Assert.Equal("Erro ao inicializar interface com impressora", PrintFiscal("Unknown").Value<string>("info"));

            Environment.SetEnvironmentVariable("SI300_PORT", Path.GetTempFileName());
            // Calls PrintFiscal directly; an XML path that does not exist gives return code -99.
            var noDocument = new PrintFiscal("SwedaS300").PrintDocument(new PrintXmlRequest { XmlPath = "/nonexistent/cfe.xml" });
            Assert.Equal(-99, noDocument.ReturnCode);
            Assert.Equal("Parâmetro Inválido", noDocument.ReturnDescription);
        }
    }
}
