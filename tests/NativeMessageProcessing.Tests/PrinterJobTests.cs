/*
 * Sends print, printPdf, printerList and display jobs through Program.ProcessMessage and inspects
 * what reaches the CUPS queues Receipt and Office. Stands reads each queue as a file that grows
 * with every job. Each test notes the queue's size before its job and reads only the bytes after
 * it, so jobs from other tests do not count. PDFs are built in memory by MakePdf. A rendered PDF
 * reaches the queue as PostScript, whose %%Page lines count the pages, while a PDF sent as a file
 * arrives unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NativeMessageProcessing.Tests
{
    public class PrinterJobTests
    {
        public PrinterJobTests()
        {
            // Every test puts stubs/bin first on PATH, so the commands the jobs run are the stubs.
            Stands.UseStubCommands();
        }

        /// <summary>A PDF of empty pages, 200 × 100 points each.</summary>
        static byte[] MakePdf(int pages)
        {
            // Objects 1 and 2 are the catalog and page tree, and pages follow from object 3, so
            // two pages give Kids [3 0 R 4 0 R].
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(n => n + " 0 R"))}] /Count {pages} >>"
            }.Concat(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>", pages)).ToArray();
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((body, i) =>
            {
                // Each offset is taken before its object is appended; the text is ASCII, so the
                // StringBuilder length equals the byte offset.
                var offset = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{body}\nendobj\n");
                return offset;
            }).ToList();
            var xref = pdf.Length;
            // The table starts with the free object 0, then one 10-digit offset per object; Size
            // counts object 0, so two pages give four objects and Size 5.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
            // startxref holds the byte offset of the xref keyword taken above.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>
        /// One %%Page: line at a line start per printed page.
        /// </summary>
        static int PostScriptPages(string job) => Regex.Matches(job, "^%%Page: ", RegexOptions.Multiline).Count;

        [Fact]
        public void PrinterListReturnsEveryCupsQueue()
        {
            var reply = Program.ProcessMessage(new JObject { { "operation", "printerList" }, { "loadDetails", "false" } });

            var printers = reply["printers"].ToDictionary(p => p.Value<string>("Name"));
            Assert.Equal("Receipt printer", printers["Receipt"].Value<string>("Description"));
            Assert.Equal("Back office", printers["Office"].Value<string>("Port"));
            Assert.False(printers["Office"].Value<bool>("IsShared"));
            Assert.Equal(Environment.MachineName, reply.Value<string>("hostname"));
        }

        [Fact]
        public void PrintSendsTheTextToTheQueue()
        {
            // A unique text lets this job be told apart from earlier ones in the queue.
            var before = Stands.QueueSize("Receipt");
            var text = "receipt " + Guid.NewGuid();

            var reply = Program.ProcessMessage(new JObject { { "operation", "print" }, { "printer", "Receipt" }, { "printerText", text } });

            Assert.True(reply.Value<bool>("success"));
            Assert.Contains("file=", reply.Value<string>("info"));
            Assert.Contains(text, Stands.WaitForJob("Receipt", before));

            // The job still answers success while the cmd.exe it runs sleeps for six seconds.
            Stands.WithSlowCommand(() => Assert.True(Program.ProcessMessage(new JObject { { "operation", "print" }, { "printer", "Receipt" }, { "printerText", text } }).Value<bool>("success")));
        }

        [Fact]
        public void PrintPdfFromBase64RendersEachPageOrSendsTheFile()
        {
            var pdf = Convert.ToBase64String(MakePdf(2));
            var before = Stands.QueueSize("Office");
            // PDFIUM renders both pages, so two %%Page lines arrive, while CMD sends the file
            // itself, which still starts with the PDF header.
            Program.ProcessMessage(new JObject { { "operation", "printPdf" }, { "printer", "Office" }, { "pdfResult", pdf }, { "pdfPrintMethod", "PDFIUM" } });
            Assert.Equal(2, PostScriptPages(Stands.WaitForJob("Office", before)));

            before = Stands.QueueSize("Office");
            Program.ProcessMessage(new JObject { { "operation", "printPdf" }, { "printer", "Office" }, { "pdfResult", pdf }, { "pdfPrintMethod", "CMD" } });
            Assert.StartsWith("%PDF-1.4", Stands.WaitForJob("Office", before));
        }

        [Fact]
        public void PrintPdfFromUrlDownloadsAndRendersIt()
        {
            // Listening on port 0 picks a free port, and stopping the listener frees it for
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var url = $"http://127.0.0.1:{port}/doc.pdf";
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Serves exactly one request, a three-page PDF; the Join below checks within ten
            // seconds that the job fetched it.
            var serve = new Thread(() =>
            {
                var context = server.GetContext();
                var pdf = MakePdf(3);
                context.Response.OutputStream.Write(pdf, 0, pdf.Length);
                context.Response.Close();
            });
            serve.Start();
            var before = Stands.QueueSize("Receipt");

            // With pdfResult null the job downloads pdfUrl; no pdfPrintMethod is given, yet the
            // three pages arrive rendered.
            Program.ProcessMessage(new JObject { { "operation", "printPdf" }, { "printer", "Receipt" }, { "pdfResult", null }, { "pdfUrl", url } });

            Assert.True(serve.Join(10000));
            server.Stop();
            Assert.Equal(3, PostScriptPages(Stands.WaitForJob("Receipt", before)));
        }

        [Fact]
        public void NothingIsPrintedForAFileUrlOrAQueueThatDoesNotExist()
        {
            var receipt = Stands.QueueSize("Receipt");
            var office = Stands.QueueSize("Office");

            // A file: URL is refused, and a queue CUPS does not have prints nowhere; the
            // three-second sleep gives any stray job time to land before the sizes are compared.
            var pdfReply = Program.ProcessMessage(new JObject { { "operation", "printPdf" }, { "printer", "Receipt" }, { "pdfResult", null }, { "pdfUrl", "file:///etc/hostname" } });
            Program.ProcessMessage(new JObject { { "operation", "print" }, { "printer", "Nowhere" }, { "printerText", "lost" } });
            Thread.Sleep(3000);

            Assert.False(pdfReply.Value<bool>("success"));
            Assert.Equal(receipt, Stands.QueueSize("Receipt"));
            Assert.Equal(office, Stands.QueueSize("Office"));
        }

        [Fact]
        public void DisplayByCmdWritesTheTextToThePort()
        {
            var port = Path.GetTempFileName();

            // The cmd method goes through cmd.exe, and the text reaches the port file ending in
            // CRLF, with the & untouched.
            var reply = Program.ProcessMessage(new JObject { { "operation", "display" }, { "displayInfo", new JObject { { "port", port } } }, { "text", "2 x Cafe & Bolo" }, { "method", "cmd" } });

            Assert.True(reply.Value<bool>("success"));
            Assert.Equal("2 x Cafe & Bolo\r\n", File.ReadAllText(port));

            Stands.WithSlowCommand(() => Assert.True(Program.ProcessMessage(new JObject { { "operation", "display" }, { "displayInfo", new JObject { { "port", port } } }, { "text", "slow" }, { "method", "cmd" } }).Value<bool>("success")));
        }
    }
}
