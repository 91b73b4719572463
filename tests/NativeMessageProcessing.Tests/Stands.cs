using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The jobs share the program's static state, the environment and the CUPS queues.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NativeMessageProcessing.Tests
{
    /// <summary>
    /// The hosts that stand in here: the stub commands in stubs/bin and the CUPS queues that
    /// stubs/setup.sh adds, whose jobs land in /var/tmp/pos-printers.
    /// </summary>
    static class Stands
    {
        /// <summary>Puts stubs/bin first on PATH.</summary>
        public static void UseStubCommands()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root);
            var path = Environment.GetEnvironmentVariable("PATH");
            var stubs = Path.Combine(root, "stubs", "bin");
            if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        }

        /// <summary>Runs action with a cmd.exe first on PATH that does nothing for six seconds.</summary>
        public static void WithSlowCommand(Action action)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(dir, "cmd.exe"), "#!/bin/sh\nsleep 6\n");
            Process.Start("chmod", $"+x {dir}/cmd.exe").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try { action(); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        static string QueueFile(string queue) => Path.Combine("/var/tmp/pos-printers", queue);

        public static long QueueSize(string queue)
        {
            var file = new FileInfo(QueueFile(queue));
            return file.Exists ? file.Length : 0;
        }

        /// <summary>What reached the queue after it held before bytes, once the job is written.</summary>
        public static string WaitForJob(string queue, long before)
        {
            long last = -1;
            for (int i = 0; i < 300; i++)
            {
                var size = QueueSize(queue);
                if (size > before && size == last) break;
                last = size;
                Thread.Sleep(200);
            }
            using (var stream = File.OpenRead(QueueFile(queue)))
            {
                stream.Seek(before, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
