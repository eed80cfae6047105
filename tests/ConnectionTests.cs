/*
 * Checks the catalogue connection against served sample files. The index is refused for a wrong
 * code; otherwise it fills the catalogue, archive and ad addresses. The catalogue fills items with
 * defaults, the archive is written and compared by serial, and sizes and ads match the served
 * bytes. Each test after the first starts from a connection that has already accepted the index,
 * so the catalogue and archive calls depend on that step.
 */
using System.IO;
using System.Xml;
using NavaC;
using Xunit;

namespace NavaTests
{
    public class ConnectionTests
    {
        [Fact]
        public void IndexIsRefusedWithoutRegistrationAndReadBehindIt()
        {
            // A refused index returns -1 and leaves NDXaddress null, so the addresses are only
            // taken from an accepted index.
            NavaConnection c = new NavaConnection("not the registration code");
            c.NSXaddress = Stub.Server + "nsx.xml";
            Assert.Equal(-1, c.DownloadNSX());
            Assert.Null(c.NDXaddress);

            c = Stub.Registered();
            Assert.Equal(Stub.Server + "nax.xml", c.NAXaddress);
            Assert.Equal(Stub.Server + "ndx.xml", c.NDXaddress);
            Assert.Equal("Sample sponsors", c.AdTitle);
            Assert.Equal(Stub.Server + "back.txt", c.backPic);
            Assert.Equal("Sample background", c.backPicName);
            Assert.Equal(2, c.infoCount);
            // Each info entry is one ad, in index order, holding its picture address, name, link
            // and background address.
            Assert.Equal(new[] { Stub.Server + "ad2.txt", "Second sponsor", "http://sponsor-two.example/", Stub.Server + "back.txt" }, c.info[1]);
        }

        [Fact]
        public void CatalogueFillsItemsWithDefaultsForMissingAttributes()
        {
            NavaConnection c = Stub.Registered();
            Assert.Equal(0, c.DownloadNDX());
            Assert.Equal("N202612141030S", c.Serial);
            Assert.Equal(2, c.NavaItems.Count);
            mediaItem full = c.NavaItems[0];
            Assert.Equal(new[] { "First song", "First singer", "2026", "4:50", Stub.Server + "media/item1.bin", "0.6", "Sample site", Stub.Server + "back.txt", "Audio" },
                new[] { full.NavaName, full.Signer, full.Year, full.Time, full.Link, full.MB, full.SiteName, full.pic, full.KindM });
            mediaItem part = c.NavaItems[1];
            // Missing attributes come back as the same placeholder string used throughout, except
            // the picture, which becomes an empty string.
            Assert.Equal(new[] { "Second clip", "Second singer", "خالی", "خالی", Stub.Server + "media/item2.bin", "خالی", "خالی", "", "Video" },
                new[] { part.NavaName, part.Signer, part.Year, part.Time, part.Link, part.MB, part.SiteName, part.pic, part.KindM });

            c.NDXaddress = Stub.Server + "missing.xml";
            // An unreachable catalogue returns -1 rather than throwing.
            Assert.Equal(-1, c.DownloadNDX());
        }

        [Fact]
        public void ArchiveDownloadWritesEveryItemWithAllAttributes()
        {
            NavaConnection c = Stub.Registered();
            string path = Path.GetTempFileName();
            // DownloadNAX returns 1 after writing the archive to the given path and filling
            // NavaItemsA.
            Assert.Equal(1, c.DownloadNAX(path));
            Assert.Equal(new[] { "Old song", "Older song" }, c.NavaItemsA.ConvertAll(i => i.NavaName).ToArray());
            Assert.Equal("خالی", c.NavaItemsA[1].Signer);

            XmlDocument saved = new XmlDocument();
            saved.Load(path);
            XmlNodeList items = saved.GetElementsByTagName("Item");
            Assert.Equal(2, items.Count);
            // Every saved item has all eight attributes, with missing ones written as the
            // placeholder rather than left out.
            foreach (XmlNode item in items)
                Assert.Equal(8, item.Attributes.Count);
            Assert.Equal("N202611011200S", saved.DocumentElement.ChildNodes[1].ChildNodes[0].InnerText);
            Assert.Equal("خالی", items[1].Attributes["Year"].Value);
            File.Delete(path);
        }

        [Fact]
        public void ArchiveKeepsTheNewestCatalogueFirstAndComparesSerials()
        {
            NavaConnection c = Stub.Registered();
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Equal(0, c.DownloadNDX());
            // With no file at the path yet, getLastSerial returns 1, the same answer it gives for
            // a newer serial.
            Assert.Equal(1, c.getLastSerial(path, c.Serial));
            Assert.Equal(1, c.DownloadNAX(path));
            // SaveNDX puts the current catalogue ahead of the two archived ones, so the entries
            // run newest first and the current catalogue's items are stored inside its entry.
            Assert.Equal(0, c.SaveNDX(path));

            XmlDocument saved = new XmlDocument();
            saved.Load(path);
            XmlNodeList entries = saved.DocumentElement.ChildNodes;
            Assert.Equal(3, entries.Count);
            Assert.Equal(new[] { "N202612141030S", "N202612011200S", "N202611011200S" },
                new[] { entries[0].FirstChild.InnerText, entries[1].FirstChild.InnerText, entries[2].FirstChild.InnerText });
            Assert.Equal("Second clip", entries[0].ChildNodes[1].ChildNodes[1].InnerText);

            // An equal serial or an older one gives 0, a later one gives 1, and a value lacking
            // the trailing S gives -2.
            Assert.Equal(0, c.getLastSerial(path, "N202612141030S"));
            Assert.Equal(0, c.getLastSerial(path, "N202612131130S"));
            Assert.Equal(1, c.getLastSerial(path, "N202612141031S"));
            Assert.Equal(-2, c.getLastSerial(path, "N202612141030"));
            File.Delete(path);
        }

        [Fact]
        public void SizeIsTheServedLength()
        {
            Assert.Equal(Stub.Served("media/item1.bin").Length, Stub.Registered().getSize(Stub.Server + "media/item1.bin"));
        }

        [Fact]
        public void AdIsFetchedByItsOneBasedNumber()
        {
            NavaConnection c = Stub.Registered();
            Assert.True(NavaConnection.isConnected());
            // Ad numbers start at 1, so ad 1 is the first ad the index lists.
            Assert.Equal(Stub.Served("ad1.txt"), c.DownloadADX(1));
            Assert.Equal(Stub.Served("ad2.txt"), c.DownloadADX(2));
        }
    }
}
