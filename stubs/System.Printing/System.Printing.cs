// Stand-in for WPF's System.Printing, which Mono lacks: the print server is the local CUPS
// spooler, and its queues are the CUPS destinations that libcups lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Printing
{
    /// <summary>
    /// Only Local and Connections are defined in this stub, while WPF's EnumeratedPrintQueueTypes
    /// also has other kinds, such as Shared.
    /// </summary>
    public enum EnumeratedPrintQueueTypes
    {
        Local,
        Connections
    }

    public class PrintQueue
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string ShareName { get; internal set; }
        public string Description { get; internal set; }
        public string Location { get; internal set; }
        public bool IsShared { get; internal set; }
    }

    public class PrintServer
    {
        [StructLayout(LayoutKind.Sequential)]
        struct CupsDest
        {
            public IntPtr Name;
            public IntPtr Instance;
            public int IsDefault;
            public int NumOptions;
            public IntPtr Options;
        }

        // printer-type bit that CUPS sets on a queue of another server.
        const int CupsPrinterRemote = 0x2;

        [DllImport("libcups.so.2")]
        static extern int cupsGetDests(out IntPtr dests);

        [DllImport("libcups.so.2")]
        static extern IntPtr cupsGetOption(string name, int numOptions, IntPtr options);

        [DllImport("libcups.so.2")]
        static extern void cupsFreeDests(int numDests, IntPtr dests);

        /// <summary>
        /// Local queues are the spooler's own, connections those it reaches on other servers.
        /// </summary>
        public IEnumerable<PrintQueue> GetPrintQueues(EnumeratedPrintQueueTypes[] enumerationFlag)
        {
            var queues = new List<PrintQueue>();
            int count = cupsGetDests(out IntPtr dests);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    var dest = Marshal.PtrToStructure<CupsDest>(dests + i * Marshal.SizeOf<CupsDest>());
                    if (dest.Instance != IntPtr.Zero) continue;
                    string Option(string key) => Marshal.PtrToStringAnsi(cupsGetOption(key, dest.NumOptions, dest.Options));

                    int.TryParse(Option("printer-type"), out int type);
                    var kind = (type & CupsPrinterRemote) != 0 ? EnumeratedPrintQueueTypes.Connections : EnumeratedPrintQueueTypes.Local;
                    if (!enumerationFlag.Contains(kind)) continue;

                    var name = Marshal.PtrToStringAnsi(dest.Name);
                    var shared = Option("printer-is-shared") == "true";
                    queues.Add(new PrintQueue
                    {
                        Name = name,
                        FullName = name,
                        ShareName = shared ? name : null,
                        Description = Option("printer-info"),
                        Location = Option("printer-location"),
                        IsShared = shared
                    });
                }
            }
            finally
            {
                cupsFreeDests(count, dests);
            }
            return queues;
        }
    }
}
