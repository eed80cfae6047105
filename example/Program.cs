/*
 * Downloads a catalogue index and its catalogue, adds the catalogue to the archive when its serial
 * is newer, lists the items, then downloads the first item and saves it. The index must be fetched
 * before the catalogue, because the index supplies the catalogue's address. The item download runs
 * on its own thread while the main loop polls its state and pumps messages. Exit code 2 means bad
 * usage, 1 a failed step and 0 success.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using NavaC;
using NavaUi;

namespace NavaExample
{
    /// <summary>
    /// The libraries' one short example, doing what a caller does:
    /// NavaExample CODE NSX-ADDRESS [PROXY-ADDRESS]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: NavaExample CODE NSX-ADDRESS [PROXY-ADDRESS]");
                return 2;
            }
            SettingN setting = new SettingN();
            if (args.Length > 2)
            {
                setting.httpProxy = true;
                // The flag set here is what later decides whether the proxy is handed to the item
                // download.
                setting.ProxySet = new WebProxy(args[2]);
            }
            NavaConnection connection = new NavaConnection(args[0]);
            connection.NSXaddress = args[1];
            if (connection.DownloadNSX() == -1)
            {
                Console.Error.WriteLine("The index was refused: not registered or not reachable.");
                return 1;
            }
            if (connection.DownloadNDX() == -1)
            {
                Console.Error.WriteLine("The catalogue could not be read.");
                return 1;
            }
            Directory.CreateDirectory(setting.SaveAddress);
            string archive = setting.SaveAddress + "NavaArchive.xml";
            // A result of 1 means there is no archive yet or the serial is newer, so only then is
            // the current catalogue written into the archive.
            if (connection.getLastSerial(archive, connection.Serial) == 1)
                connection.SaveNDX(archive);
            Console.WriteLine("Catalogue " + connection.Serial + ":");
            foreach (mediaItem item in connection.NavaItems)
                Console.WriteLine("  " + item.NavaName + " - " + item.Signer + ", " + item.Year + ", " + item.MB + " MB, " + item.KindM);
            Console.WriteLine(connection.AdTitle + ": ad 1 has " + connection.DownloadADX(1).Length + " bytes");

            MediaBuffer buffer = new MediaBuffer(connection.NavaItems[0]);
            if (setting.httpProxy)
                buffer.setProxyOn(ref setting.ProxySet);
            buffer.StartDownload();
            while (buffer.download_thread.IsAlive)
            {
                // Pumping messages here is what lets the speed text update, as the tests show. The
                // loop ends once the download thread exits.
                Application.DoEvents();
                Console.WriteLine(buffer.stateP + " " + buffer.speedP + " " + buffer.getDownloadedSize() + " of " + buffer.getItemSize() + " bytes");
                Thread.Sleep(250);
            }
            // COMP is the state a finished download reaches. Any other state after the thread
            // exits leaves the buffer incomplete.
            if (buffer.stateP != "COMP")
            {
                Console.Error.WriteLine("The item could not be downloaded.");
                return 1;
            }
            string saved = setting.SaveAddress + Path.GetFileName(buffer.extention);
            File.WriteAllBytes(saved, ((MemoryStream)buffer.BufferN).ToArray());
            Console.WriteLine("Saved " + saved);
            return 0;
        }
    }
}
