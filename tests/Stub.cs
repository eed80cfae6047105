/*
 * Test helpers that read fixture files from a stubs/www folder, point a NavaConnection at a local
 * HTTP server, and wait on a MediaBuffer's download thread while pumping Windows Forms messages.
 * Tests run one at a time, as the assembly attribute sets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NavaC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NavaTests
{
    /// <summary>The catalogue server stand-in that run.sh starts (stubs/nginx.conf).</summary>
    static class Stub
    {
        public const string Server = "http://127.0.0.1:8347/";

        public static byte[] Served(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up one folder per pass until one holding stubs/www appears; TrimEnd makes
            // GetDirectoryName return the parent rather than the same folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "www")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return File.ReadAllBytes(Path.Combine(dir, "stubs", "www", name));
        }

        /// <summary>A connection behind the registration check, as the test sets it, with its index read.</summary>
        public static NavaConnection Registered()
        {
            NavaConnection c = new NavaConnection("");
            // Sets the private flag by reflection before the index download.
            typeof(NavaConnection).GetField("registered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, true);
            c.NSXaddress = Server + "nsx.xml";
            // DownloadNSX must return 0 here, or the test fails.
            Assert.Equal(0, c.DownloadNSX());
            return c;
        }

        /// <summary>Pumps messages, as a form would, until the download thread ends.</summary>
        public static void Pump(MediaBuffer mb, Func<bool> until = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // With a predicate, loops until it returns true; otherwise until the download thread
            // stops, failing after 60 seconds.
            while (until != null ? !until() : mb.download_thread.IsAlive)
            {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public static byte[] Held(MediaBuffer mb)
        {
            // The cast throws InvalidCastException unless BufferN is a MemoryStream.
            return ((MemoryStream)mb.BufferN).ToArray();
        }
    }
}
