/*
 * Drives a media download end to end against served sample files, polling until its thread
 * finishes and checking the bytes held against what was served. The tests cover a whole download,
 * stop and restart, pause and resume, a byte range with reads from the held buffer, the speed text
 * and a proxy. Stopping or pausing changes stateP and the held size, and calling StartDownload
 * again continues from the bytes already held.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NavaC;
using NavaUi;
using Xunit;

namespace NavaTests
{
    public class MediaBufferTests
    {
        /// <summary>
        /// Reading the catalogue first gives an item whose Link points at the served file.
        /// </summary>
        static mediaItem FirstItem()
        {
            NavaConnection c = Stub.Registered();
            Assert.Equal(0, c.DownloadNDX());
            return c.NavaItems[0];
        }

        [Fact]
        public void ItemDownloadsWhole()
        {
            MediaBuffer mb = new MediaBuffer(FirstItem());
            Assert.Equal(0, mb.StartDownload());
            Stub.Pump(mb);
            byte[] served = Stub.Served("media/item1.bin");
            Assert.Equal("COMP", mb.stateP);
            Assert.Equal(served, Stub.Held(mb));
            Assert.Equal(served.Length, mb.getItemSize());
            Assert.Equal(served.Length, mb.getDownloadedSize());
            // Once the download is complete, starting it again is refused with -1.
            Assert.Equal(-1, mb.StartDownload());
        }

        [Fact]
        public void StoppedDownloadContinuesWhereItStopped()
        {
            MediaBuffer mb = new MediaBuffer(FirstItem());
            mb.StartDownload();
            Stub.Pump(mb, () => mb.getDownloadedSize() > 0);
            mb.StopDownload();
            Stub.Pump(mb);
            byte[] served = Stub.Served("media/item1.bin");
            Assert.Equal("stopD", mb.stateP);
            // A stop keeps the bytes already read, so the held size lies strictly between zero and
            // the whole item.
            Assert.InRange(mb.getDownloadedSize(), 1, served.Length - 1);

            Assert.Equal(0, mb.StartDownload());
            long held = mb.getDownloadedSize();
            Stub.Pump(mb, () => mb.getDownloadedSize() > held);
            mb.StopDownload();
            Assert.Equal(0, mb.StartDownload());
            Stub.Pump(mb);
            Assert.Equal("COMP", mb.stateP);
            // Two stops and restarts still yield exactly the served bytes, so each restart
            // continues without gaps or repeats.
            Assert.Equal(served, Stub.Held(mb));
        }

        [Fact]
        public void PausedDownloadHoldsStillAndResumes()
        {
            MediaBuffer mb = new MediaBuffer(Stub.Server + "media/item2.bin");
            mb.StartDownload();
            Stub.Pump(mb, () => mb.getDownloadedSize() > 0);
            mb.PauseDownload();
            // The first wait lets a read already in progress finish before the held size is
            // sampled. The second shows that nothing grows while the download is paused.
            Thread.Sleep(400);
            long held = mb.getDownloadedSize();
            Thread.Sleep(600);
            Assert.Equal(held, mb.getDownloadedSize());

            mb.ResumeDownload();
            Stub.Pump(mb);
            Assert.Equal("COMP", mb.stateP);
            Assert.Equal(Stub.Served("media/item2.bin"), Stub.Held(mb));
        }

        [Fact]
        public void PartDownloadHoldsJustTheRange()
        {
            MediaBuffer mb = new MediaBuffer(Stub.Server + "media/item1.bin");
            // The range end is inclusive, so 1000 to 1999 holds 1000 bytes.
            Assert.Equal(0, mb.StartDownload(1000, 1999));
            Stub.Pump(mb);
            byte[] served = Stub.Served("media/item1.bin");
            Assert.Equal(served.Skip(1000).Take(1000), Stub.Held(mb));

            byte[] copy = new byte[1010];
            // The offset is relative to the range start and applies to both buffers, so offset 100
            // reads served byte 1100 into copy[100].
            mb.ReadDownloadedBuffer(copy, 100, 50);
            Assert.Equal(served.Skip(1100).Take(50), copy.Skip(100).Take(50));
            // Asking for 20 bytes at offset 990 runs 10 bytes past the 1000 held. The call must
            // still return within five seconds, and only the 10 bytes that exist are checked.
            Assert.True(Task.Run(() => mb.ReadDownloadedBuffer(copy, 990, 20)).Wait(5000));
            Assert.Equal(served.Skip(1990).Take(10), copy.Skip(990).Take(10));
        }

        [Fact]
        public void SpeedIsShownWhileMessagesArePumped()
        {
            MediaBuffer mb = new MediaBuffer();
            mb.LinkD = Stub.Server + "media/item2.bin";
            mb.StartDownload();
            Stub.Pump(mb, () => mb.speedP != null || !mb.download_thread.IsAlive);
            // The speed text is a number with at most one decimal, followed by a byte, KB or MB
            // per-second unit.
            Assert.Matches(new Regex(@"^\d+(\.\d)? (byte|KB|MB)/s$"), mb.speedP);
            mb.StopDownload();
            // Stopping and pumping again lets the download thread end before the test does.
            Stub.Pump(mb);
        }

        [Fact]
        public void ProxyCarriesTheDownload()
        {
            SettingN setting = new SettingN(true, 8, "", true);
            setting.ProxySet = new WebProxy(Stub.Server);
            mediaItem item = FirstItem();
            // The .invalid domain never resolves, so a completed download shows the request went
            // through the proxy.
            item.Link = "http://nava-media.invalid/media/item1.bin";
            MediaBuffer mb = new MediaBuffer(item);
            if (setting.httpProxy)
                mb.setProxyOn(ref setting.ProxySet);
            mb.StartDownload();
            Stub.Pump(mb);
            Assert.Equal("COMP", mb.stateP);
            Assert.Equal(Stub.Served("media/item1.bin"), Stub.Held(mb));
        }
    }
}
