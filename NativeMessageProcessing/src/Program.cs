/*
 * Builds a fixed printer-list request as a JSON object and passes it straight to ProcessMessage,
 * giving a direct way to run that operation.
 */
using System.Management;
using PdfiumViewer;
using NLog;
using Newtonsoft.Json.Linq;
using System.Runtime.Remoting.Contexts;
using System.Linq.Expressions;
using System.Printing;


namespace NativeMessageProcessing
{
    public partial class Program
    {
        
        public decimal Quantity = 0;
        public bool requestMade = false;

        

        public static void testListPrinters()
        {
            // The "loadDetails" value is the JSON string "false", not a boolean.
            JObject test = new JObject
            {
            {"operation", "printerList" },
            {"printer", "teste" },
            {"loadDetails","false" }

        };

            ProcessMessage(test);

        }

    }
}
