/*
 * Fetches XML media catalogs and media data over HTTP and keeps a local XML archive of them.
 * NavaConnection first reads a static index with DownloadNSX, which sets the catalog (NDX) and
 * archive (NAX) addresses and the ad list. DownloadNDX and DownloadNAX then parse those documents
 * into mediaItem lists, SaveNDX puts the current catalog in front of older entries in a local
 * archive file, and getLastSerial compares a serial with the newest archive entry. MediaBuffer
 * downloads one link on a worker thread into a MemoryStream that the worker and readers share
 * under a lock, retrying with HTTP range requests after failures. A Windows Forms timer turns the
 * received byte counts into a speed string.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Xml.Serialization;

namespace NavaC
{
    /// <summary>
    /// One catalog entry: the element text goes in NavaName and eight named attributes fill the
    /// other fields, which the parsers and writers below map one to one.
    /// </summary>
    public class mediaItem
    {
        public string NavaName;
        public string Signer;
        public string Year;
        public string Time;
        public string Link;
        public string MB;
        public string SiteName;
        public string pic;
        public string KindM;
        /// <summary>
        /// Six text fields start with the same fixed non-empty text and Link, pic and KindM start
        /// empty, so an Item missing an attribute is still written back with a value.
        /// </summary>
        public mediaItem()
        {
            NavaName = "خالی";
            Signer = "خالی";
            Year = "خالی";
            Time = "خالی";
            Link = "";
            MB = "خالی";
            SiteName = "خالی";
            pic = "";
            KindM = "";
        }
        public mediaItem(string NavaName, string Signer, string Year, string Time, string Link, string MB, string SiteName, string pic, string Kind)
        {
            this.NavaName = NavaName;
            this.Signer = Signer;
            this.Year = Year;
            this.Time = Time;
            this.Link = Link;
            this.MB = MB;
            this.SiteName = SiteName;
            this.pic = pic;
            KindM = Kind;
        }
        /// <summary>
        /// Copies all nine fields one by one, so later changes to the source object's fields do not
        /// reach the copy.
        /// </summary>
        public mediaItem(mediaItem mI)
        {
            NavaName = mI.NavaName;
            Signer = mI.Signer;
            Year = mI.Year;
            Time = mI.Time;
            Link = mI.Link;
            MB = mI.MB;
            SiteName = mI.SiteName;
            pic = mI.pic;
            KindM = mI.KindM;
        }
    }
    /// <summary>
    /// Holds the addresses, parsed items and ad rows as public fields, which the download methods
    /// fill and the caller reads after checking each method's return code.
    /// </summary>
    public class NavaConnection
    {
        /// <summary>
        /// Bit values that WinINet can report through lpdwFlags; isConnected throws the reported
        /// flags away and keeps only the boolean result.
        /// </summary>
        [Flags]
        private enum InternetConnectionState_e : int
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        /// <summary>
        /// P/Invoke into the Windows WinINet library; it returns true when the system reports an
        /// internet connection, with details in the flags.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private extern static bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags, int dwReserved);

        /// <summary>
        /// NDXaddress and NAXaddress stay null until DownloadNSX succeeds, so DownloadNDX and
        /// DownloadNAX fail with -1 if they run first.
        /// </summary>
        public string NDXaddress;
        public string NSXaddress;
        public string NAXaddress;
        public long NDXSize;
        public long NAXSize;
        public string AdTitle;
        public string backPic;
        public string backPicName;
        /// <summary>
        /// One row per ad node from the static index: [0] is the node text, which DownloadADX uses
        /// as the request URL, and [1] to [3] are that node's first three attribute values in
        /// document order; infoCount ends equal to the row count.
        /// </summary>
        public string[][] info;
        public int infoCount;

        /// <summary>
        /// Set by DownloadNDX from the catalog's first child and written out by SaveNDX as the
        /// Serial of the newest archive entry.
        /// </summary>
        public string Serial;
        /// <summary>
        /// NavaItems is filled by DownloadNDX from the current catalog; NavaItemsA is filled by
        /// DownloadNAX from the whole archive.
        /// </summary>
        public List<mediaItem> NavaItems;
        public List<mediaItem> NavaItemsA;
        private Boolean registered;
        /// <summary>
        /// registered is true only when SerialCode matches a fixed string exactly; otherwise
        /// DownloadNSX returns -1 every time and the other addresses are never set.
        /// </summary>
        public NavaConnection(string SerialCode)
        {
            if (SerialCode == "REGISTRATION_CODE_PLACEHOLDER")
            {
                registered = true;
            }
            else
            {
                registered = false;
            }
            NSXaddress = "http://www.media-catalog.example/Analytic-Service.ashx?id=static&NX=NSX&back=~/nsx.xml";

        }
        /// <summary>
        /// The connection-state flags are written by the call but discarded, so only WinINet's
        /// overall yes or no is returned.
        /// </summary>
        public static bool isConnected()
        {
            InternetConnectionState_e flags = 0;
            return InternetGetConnectedState(ref flags, 0);
        }

        /// <summary>
        /// Loads the remote archive and rewrites it to SavePath in the same NavaArchiveXML,
        /// NavaData, Serial, MADH, Item layout, collecting every item into NavaItemsA. Each root
        /// child must have Serial as child 0 and its item list as child 1. Returns 1 on success and
        /// -1 on any exception. In that case the writer is closed but SavePath can be left holding
        /// a partial document.
        /// </summary>
        public int DownloadNAX(string SavePath)
        {
            XmlWriter writer = null;
            try
            {
                // The list is replaced before loading, so after a failure it holds only the items
                // read before the error.
                NavaItemsA = new List<mediaItem>();

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the downloaded XML
                // are not fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(NAXaddress);
                XmlElement root = xmlDoc.DocumentElement;//NavaArchiveXML
                XmlNodeList nodes = root.ChildNodes;
                writer = XmlWriter.Create(SavePath);
                writer.WriteStartDocument();
                writer.WriteStartElement("NavaArchiveXML");
                for (int i = 0; i < nodes.Count; i++)
                {
                    writer.WriteStartElement("NavaData");
                    writer.WriteStartElement("Serial");
                    writer.WriteString(nodes[i].ChildNodes.Item(0).InnerText);
                    writer.WriteEndElement();
                    writer.WriteStartElement("MADH");
                    XmlNodeList MediaNode = nodes[i].ChildNodes.Item(1).ChildNodes;
                    foreach (XmlNode x in MediaNode)
                    {
                        mediaItem mI = new mediaItem();
                        writer.WriteStartElement("Item");
                        mI.NavaName = x.InnerText;
                        XmlAttributeCollection attributes = x.Attributes;
                        // Attribute names are matched case-sensitively against the eight known
                        // names; unknown attributes are dropped and missing ones keep the
                        // constructor defaults.
                        for (int k = 0; k < attributes.Count; k++)
                        {
                            XmlNode ix = attributes.Item(k);
                            if (ix.Name == "Signer")
                                mI.Signer = ix.Value;
                            if (ix.Name == "Year")
                                mI.Year = ix.Value;
                            if (ix.Name == "Time")
                                mI.Time = ix.Value;
                            if (ix.Name == "Link")
                                mI.Link = ix.Value;
                            if (ix.Name == "MB")
                                mI.MB = ix.Value;
                            if (ix.Name == "SiteName")
                                mI.SiteName = ix.Value;
                            if (ix.Name == "Pic")
                                mI.pic = ix.Value;
                            if (ix.Name == "Kind")
                                mI.KindM = ix.Value;
                        }
                        // Every Item is written with all eight attributes in this fixed order,
                        // whatever order or subset the source had.
                        writer.WriteAttributeString("Signer", mI.Signer);
                        writer.WriteAttributeString("Year", mI.Year);
                        writer.WriteAttributeString("Time", mI.Time);
                        writer.WriteAttributeString("Link", mI.Link);
                        writer.WriteAttributeString("MB", mI.MB);
                        writer.WriteAttributeString("SiteName", mI.SiteName);
                        writer.WriteAttributeString("Pic", mI.pic);
                        writer.WriteAttributeString("Kind", mI.KindM);
                        writer.WriteString(x.InnerText);
                        writer.WriteEndElement();
                        NavaItemsA.Add(mI);
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
                return 1;
            }
            catch
            {
                if (writer != null) writer.Close();
                return -1;
            }
        }
        /// <summary>
        /// Returns the Content-Length reported for url, trying up to ten times with a 200 ms pause
        /// between attempts. It returns 0 when all attempts throw, and -1 when a response arrives
        /// without a length, because that is what HttpWebResponse.ContentLength reports then.
        /// </summary>
        public long getSize(string url)
        {
            HttpWebRequest req = null;
            HttpWebResponse hws = null;
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        req = (HttpWebRequest)WebRequest.Create(url);
                        req.AllowWriteStreamBuffering = true;
                        hws = (HttpWebResponse)req.GetResponse();
                        // HaveResponse is true once GetResponse has returned, so the first
                        // successful request ends the loop with hws still open.
                        if (req.HaveResponse)
                            break;
                    }
                    catch { }
                    // After a failed attempt, any response and request are released before the
                    // next try; hws is only reassigned by a successful GetResponse.
                    Thread.Sleep(200);
                    if (hws != null) hws.Close();
                    if (req != null) req.Abort();
                }
                long retVal = 0;
                if (hws != null)
                    retVal = hws.ContentLength;
                if (hws != null) hws.Close();
                if (req != null) req.Abort();
                return retVal;
            }
            catch
            {
                if (hws != null) hws.Close();
                if (req != null) req.Abort();
                return 0;
            }
        }
        /// <summary>
        /// Loads the current catalog from NDXaddress: the root's first child's text becomes Serial
        /// and the second child's children become NavaItems. Returns 0 on success and -1 on any
        /// exception, a different success code from DownloadNAX's 1.
        /// </summary>
        public int DownloadNDX()
        {
        try
            {
                NavaItems = new List<mediaItem>();


            XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(NDXaddress);
                XmlElement root = xmlDoc.DocumentElement;//NavaDatas
                XmlNodeList nodes = root.ChildNodes;//NavaData
                // Serial is assigned before the items are parsed, so a later parse error returns
                // -1 with Serial already updated and NavaItems partly filled.
                Serial = nodes.Item(0).InnerText;
                XmlNodeList MediaNode = nodes.Item(1).ChildNodes;
                foreach (XmlNode x in MediaNode)
                {
                    mediaItem mI = new mediaItem();
                    mI.NavaName = x.InnerText;
                    XmlAttributeCollection attributes = x.Attributes;
                    for (int i = 0; i < attributes.Count; i++)
                    {
                        XmlNode ix = attributes.Item(i);
                        if (ix.Name == "Signer")
                            mI.Signer = ix.Value;
                        if (ix.Name == "Year")
                            mI.Year = ix.Value;
                        if (ix.Name == "Time")
                            mI.Time = ix.Value;
                        if (ix.Name == "Link")
                            mI.Link = ix.Value;
                        if (ix.Name == "MB")
                            mI.MB = ix.Value;
                        if (ix.Name == "SiteName")
                            mI.SiteName = ix.Value;
                        if (ix.Name == "Pic")
                            mI.pic = ix.Value;
                        if (ix.Name == "Kind")
                            mI.KindM = ix.Value;
                    }
                    NavaItems.Add(mI);
                }
                return 0;
        }
        catch
        {
            return -1;
        }
        }
        /// <summary>
        /// Downloads the data for ad row num, which is 1-based: num 1 reads info[0][0]. It returns
        /// a one-byte array holding 0 when isConnected reports no connection. Otherwise it blocks
        /// until the whole body is read, retrying the first request every 200 ms with no attempt
        /// limit. After a read error it reopens from the byte count already received and appends
        /// the rest.
        /// </summary>
        public byte[] DownloadADX(int num)
        {
            byte[] Buffer=new byte[1];
            Buffer[0]=0;
            if (NavaConnection.isConnected())
            {
             Stream ADXBuffer = new MemoryStream();

                    HttpWebRequest req = null;
                    HttpWebResponse hws = null;
                    while (true)
                    {
                        try
                        {
                            req = (HttpWebRequest)WebRequest.Create(info[num - 1][0]);
                            req.AllowWriteStreamBuffering = true;
                            hws = (HttpWebResponse)req.GetResponse();
                            if (req.HaveResponse)
                                break;
                        }
                        catch { }
                        Thread.Sleep(200);
                        if (hws != null) hws.Close();
                        if (req != null) req.Abort();
                    }
                    ADXBuffer = hws.GetResponseStream();
                    MemoryStream received = new MemoryStream();
                    byte[] buff = new byte[65536];
                    long DownloadedSize = 0;
                    while (true)
                        try
                        {
                            int read=0;
                            // The 100 ms pause after each chunk limits throughput to about one
                            // 65536-byte buffer per 100 ms, roughly 640 KB/s.
                            while ((read = ADXBuffer.Read(buff, 0, buff.Length)) > 0)
                            {
                                Thread.Sleep(100);
                                received.Write(buff, 0, read);
                                DownloadedSize += read;
                            }
                            break;
                        }
                        catch
                        {
                            hws.Close();
                            while (true)//DownloadProblem
                            {
                                try
                                {
                                    req = (HttpWebRequest)WebRequest.Create(info[num - 1][0]);
                                    req.AllowWriteStreamBuffering = true;
                                    // The range starts at the number of bytes already in received,
                                    // and the new stream is appended as is, so this relies on the
                                    // server answering with that range rather than the full body.
                                    req.AddRange(DownloadedSize);
                                    hws = (HttpWebResponse)req.GetResponse();
                                    if (req.HaveResponse)
                                    {
                                        ADXBuffer = hws.GetResponseStream();
                                        break;
                                    }
                                }
                                catch { }
                                Thread.Sleep(200);
                                if (hws != null) hws.Close();
                                if (req != null) req.Abort();
                            }
                        }
                    hws.Close();
                    req.Abort();
                    Buffer = received.ToArray();
            }
            return Buffer;
        }
        /// <summary>
        /// Reads the static index by position: child 0 is the NAX address, 1 the NDX address, 2
        /// AdTitle, 3 backPic, 4 backPicName and 5 the ad list. It must succeed before the other
        /// download methods can find their documents. Returns 0 on success and -1 when not
        /// registered or on any exception; fields assigned before an error keep their new values.
        /// </summary>
        public int DownloadNSX()
        {
            if (registered)
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(NSXaddress);
                    XmlElement root = xmlDoc.DocumentElement;//NavaStatic
                    XmlNodeList nodes = root.ChildNodes;//NavaData
                    

                    // NavaIndexs
                    NAXaddress = nodes.Item(0).InnerText;
                    NDXaddress = nodes.Item(1).InnerText;
                    AdTitle = nodes.Item(2).InnerText;
                    backPic = nodes.Item(3).InnerText;
                    backPicName = nodes.Item(4).InnerText;
                    XmlNodeList AdNodes = nodes.Item(5).ChildNodes;
                    // The array is sized to the ad count; each ad node needs at least three
                    // attributes, or Item returns null and the method returns -1 with info partly
                    // filled.
                    info = new string[AdNodes.Count][];
                    infoCount = 0;
                    foreach (XmlNode x in AdNodes)
                    {
                        info[infoCount] = new string[4];
                        info[infoCount][0] = x.InnerText;
                        info[infoCount][1] = x.Attributes.Item(0).Value;
                        info[infoCount][2] = x.Attributes.Item(1).Value;
                        info[infoCount][3] = x.Attributes.Item(2).Value;
                        infoCount++;
                    }

                    return 0;
                }
                catch
                {
                    return -1;
                }
            }
            else
            {
            return -1;
            }
        }
        /// <summary>
        /// Writes Serial and NavaItems as the first NavaData of the archive at Path, then copies
        /// every entry already in that file after it. The result is newest-first, which
        /// getLastSerial relies on when it reads only the first entry. NavaItems must be set, so
        /// DownloadNDX has to have succeeded. Returns 0 on success and -1 on any exception.
        /// </summary>
        public int SaveNDX(string Path)
        {
            XmlWriter writer = null;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                XmlElement root=null;
                XmlNodeList nodes=null;
                // copyOld becomes true only when the existing file loaded and its root was read; a
                // missing or malformed file leaves an archive holding just the new entry.
                Boolean copyOld = false;
                try
                {
                    // The old archive is read fully into memory first, because XmlWriter.Create
                    // below truncates the same file.
                    xmlDoc.Load(Path);
                    root = xmlDoc.DocumentElement;//NavaArchiveXML
                    nodes = root.ChildNodes;
                    copyOld = true;
                }
                catch {}

                writer = XmlWriter.Create(Path);
                writer.WriteStartDocument();
                writer.WriteStartElement("NavaArchiveXML");

                writer.WriteStartElement("NavaData");
                writer.WriteStartElement("Serial");
                writer.WriteString(Serial);
                writer.WriteEndElement();
                writer.WriteStartElement("MADH");

                for (int k = 0; k < NavaItems.Count; k++)
                {
                    writer.WriteStartElement("Item");
                    writer.WriteAttributeString("Signer", NavaItems[k].Signer);
                    writer.WriteAttributeString("Year", NavaItems[k].Year);
                    writer.WriteAttributeString("Time", NavaItems[k].Time);
                    writer.WriteAttributeString("Link", NavaItems[k].Link);
                    writer.WriteAttributeString("MB", NavaItems[k].MB);
                    writer.WriteAttributeString("SiteName", NavaItems[k].SiteName);
                    writer.WriteAttributeString("Pic", NavaItems[k].pic);
                    writer.WriteAttributeString("Kind", NavaItems[k].KindM);
                    writer.WriteString(NavaItems[k].NavaName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                if (copyOld)
                {
                    // Old entries are re-emitted with the same attribute normalisation as
                    // DownloadNAX; nothing checks for a repeated serial, so saving the same
                    // catalog twice leaves two entries for it.
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        writer.WriteStartElement("NavaData");
                        writer.WriteStartElement("Serial");
                        writer.WriteString(nodes[i].ChildNodes.Item(0).InnerText);
                        writer.WriteEndElement();
                        writer.WriteStartElement("MADH");
                        XmlNodeList MediaNode = nodes[i].ChildNodes.Item(1).ChildNodes;
                        foreach (XmlNode x in MediaNode)
                        {
                            mediaItem mI = new mediaItem();
                            writer.WriteStartElement("Item");
                            mI.NavaName = x.InnerText;
                            XmlAttributeCollection attributes = x.Attributes;
                            for (int k = 0; k < attributes.Count; k++)
                            {
                                XmlNode ix = attributes.Item(k);
                                if (ix.Name == "Signer")
                                    mI.Signer = ix.Value;
                                if (ix.Name == "Year")
                                    mI.Year = ix.Value;
                                if (ix.Name == "Time")
                                    mI.Time = ix.Value;
                                if (ix.Name == "Link")
                                    mI.Link = ix.Value;
                                if (ix.Name == "MB")
                                    mI.MB = ix.Value;
                                if (ix.Name == "SiteName")
                                    mI.SiteName = ix.Value;
                                if (ix.Name == "Pic")
                                    mI.pic = ix.Value;
                                if (ix.Name == "Kind")
                                    mI.KindM = ix.Value;
                            }
                            writer.WriteAttributeString("Signer", mI.Signer);
                            writer.WriteAttributeString("Year", mI.Year);
                            writer.WriteAttributeString("Time", mI.Time);
                            writer.WriteAttributeString("Link", mI.Link);
                            writer.WriteAttributeString("MB", mI.MB);
                            writer.WriteAttributeString("SiteName", mI.SiteName);
                            writer.WriteAttributeString("Pic", mI.pic);
                            writer.WriteAttributeString("Kind", mI.KindM);
                            writer.WriteString(x.InnerText);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
                return 0;
            }
            catch
            {
                if (writer != null) writer.Close();
                return -1;
            }
        }
        /// <summary>
        /// Compares serial with the Serial of the first, newest entry in the archive at NAXPath.
        /// Both must be 14 characters, 'N' first and 'S' last, with the twelve characters between
        /// read as fields of 4, 2, 2, 2 and 2 digits, compared left to right. Returns 1 when the
        /// archive cannot be loaded or serial is greater, and 0 when the archive's is greater or
        /// all fields match. It returns -2 for a malformed argument and -1 for a malformed archive
        /// serial.
        /// </summary>
        public int getLastSerial(string NAXPath, string serial)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                // A failed load returns 1 before the argument is checked, so a missing archive
                // yields 1 even for a malformed serial.
                xmlDoc.Load(NAXPath);
            }
            catch
            {
                return 1;
            }
            XmlElement root = xmlDoc.DocumentElement;//NavaArchiveXML
            XmlNodeList nodes = root.ChildNodes;
            // An archive with no child elements makes nodes[0] null and this line throws, since
            // the load is the only guarded step.
            string ServerSerial = nodes[0].ChildNodes.Item(0).InnerText;
            if (serial.Length != 14 || serial[0] != 'N' || serial[13] != 'S')
                return -2;
            if (ServerSerial.Length == 14 && ServerSerial[0] == 'N' && ServerSerial[13] == 'S')
            {
                //get YearT
                int YearT = int.Parse(serial.Substring(1, 4));
                int YearS = int.Parse(ServerSerial.Substring(1, 4));
                if (YearT > YearS)
                    return 1;
                if (YearT < YearS)
                    return 0;
                // Example: equal first fields but the argument's second field reads 03 against the
                // archive's 02, so MonthT > MonthS and the method returns 1.
                int MonthT = int.Parse(serial.Substring(5, 2));
                int MonthS = int.Parse(ServerSerial.Substring(5, 2));
                if (MonthT > MonthS)
                    return 1;
                if (MonthT < MonthS)
                    return 0;
                int DayT = int.Parse(serial.Substring(7, 2));
                int DayS = int.Parse(ServerSerial.Substring(7, 2));
                if (DayT > DayS)
                    return 1;
                if (DayT < DayS)
                    return 0;
                int HourT = int.Parse(serial.Substring(9, 2));
                int HourS = int.Parse(ServerSerial.Substring(9, 2));
                if (HourT > HourS)
                    return 1;
                if (HourT < HourS)
                    return 0;
                int MinuteT = int.Parse(serial.Substring(11, 2));
                int MinuteS = int.Parse(ServerSerial.Substring(11, 2));
                if (MinuteT > MinuteS)
                    return 1;
                // Reached when the first four fields match; an equal or smaller last field returns
                // 0, so identical serials count as not newer.
                return 0;
            }
            else
                return -1;
        }
    }
    /// <summary>
    /// Downloads one link into BufferN on a worker thread while the UI polls stateP, speedP,
    /// getDownloadedSize and getItemSize. stateP moves through "wait", "InProg", "DownD", "Disc",
    /// "stopD" and "COMP". DownloadEnded marks a finished download, which blocks both StartDownload
    /// overloads.
    /// </summary>
    public class MediaBuffer
    {
        public mediaItem mItem;

        /// <summary>
        /// BufferN is shared between the worker thread, which appends at its current Position, and
        /// ReadDownloadedBuffer; both lock on this object.
        /// </summary>
        public Stream BufferN;
        public string LinkD;
        /// <summary>
        /// Expected total length in bytes: ContentLength of the latest response plus the bytes
        /// received before it, or 0 before the first response.
        /// </summary>
        long ItemSize;
        long DownloadedSize;
        public bool DownloadEnded;
        /// <summary>
        /// True while no downloadItem thread is running or once a stop is requested; downloadItem
        /// clears it when it starts and checks it between steps.
        /// </summary>
        public bool endThread;
        public Thread download_thread;

        private bool UseProxy;
        WebProxy ProxyC;

        public string extention;
        /// <summary>
        /// Byte range used by downloadItemPart.
        /// </summary>
        int Start_buff;
        int Stop_buff;

        public string stateP;
        public string speedP;
        /// <summary>
        /// Bytes received since the last SpeedTick, guarded by a lock on SpeedTimer, which
        /// downloadItem also takes when it adds to the count.
        /// </summary>
        long speedDataBuffer;
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that created
        /// it.
        /// </summary>
        System.Windows.Forms.Timer SpeedTimer;

        /// <summary>
        /// Sets up an empty buffer and a 500 ms speed timer that stays disabled until a download
        /// starts.
        /// </summary>
        public MediaBuffer()
        {
            LinkD = "";
            DownloadedSize = 0;
            ItemSize = 0;
            DownloadEnded = false;
            endThread = true;
            BufferN = new MemoryStream();
            stateP = "";
            speedDataBuffer = 0;
            SpeedTimer = new System.Windows.Forms.Timer();
            SpeedTimer.Interval = 500;
            SpeedTimer.Tick += new EventHandler(SpeedTick);
            UseProxy = false;
        }
        /// <summary>
        /// DownloadedSize seeds the byte count that downloadItem adds to each response length for
        /// ItemSize and uses as the start of range requests on retries.
        /// </summary>
        public MediaBuffer(string Link, int DownloadedSize = 0)
        {
            LinkD = Link;
            this.DownloadedSize = DownloadedSize;
            ItemSize = 0;
            DownloadEnded = false;
            endThread = true;
            BufferN = new MemoryStream();
            speedDataBuffer = 0;
            stateP = "";
            SpeedTimer = new System.Windows.Forms.Timer();
            SpeedTimer.Interval = 500;
            SpeedTimer.Tick += new EventHandler(SpeedTick);
            UseProxy = false;
        }
        /// <summary>
        /// Keeps its own copy of mI, so later edits to the caller's item do not change mItem, and
        /// downloads mI.Link.
        /// </summary>
        public MediaBuffer(mediaItem mI)
        {
            mItem = new mediaItem(mI);
            LinkD = mI.Link;
            DownloadedSize = 0;
            ItemSize = 0;
            endThread = true;
            DownloadEnded = false;
            BufferN = new MemoryStream();
            speedDataBuffer = 0;
            stateP = "";
            SpeedTimer = new System.Windows.Forms.Timer();
            SpeedTimer.Interval = 500;
            SpeedTimer.Tick += new EventHandler(SpeedTick);
            UseProxy = false;
        }
        /// <summary>
        /// Copies count bytes starting at position offset of the downloaded data, or those of them
        /// downloaded so far, holding the same lock the download thread takes while writing.
        /// </summary>
        public void ReadDownloadedBuffer(byte[] buffer,int offset,int count)
        {
            lock (BufferN)
            {
                // The position is saved and restored because the download thread writes at the
                // stream's current Position; leaving it moved would make the next write land in
                // the middle of the data.
                long pos=BufferN.Position;
                BufferN.Position = offset;
                try
                {
                    // Read returns 0 when no more bytes have arrived yet, which ends the loop with
                    // fewer than count bytes copied.
                    while (BufferN.Position < count + offset)
                    {
                        if (BufferN.Read(buffer, offset, count) == 0) break;
                    }
                }
                catch { }
                BufferN.Position=pos;
            }
        }
            /// <summary>
            /// The proxy applies to every request created after this call, including reconnects of
            /// a download already running.
            /// </summary>
            public void setProxyOn(ref WebProxy pr)
            {
            UseProxy = true;
            ProxyC = pr;
            }
            public void setProxyOff()
            {
            UseProxy = false;
            }
        /// <summary>
        /// Returns 0 until downloadItem or downloadItemPart has received its first response.
        /// </summary>
        public long getItemSize()
        {
            return ItemSize;
        }
        public long getDownloadedSize()
        {
            return DownloadedSize;
        }

        /// <summary>
        /// Runs downloadItemPart on a new thread to fetch the bytes from StartSize to StopSize into
        /// a fresh BufferN. It does not wait for or stop a thread started earlier. Returns -1 once
        /// DownloadEnded is set, otherwise 0.
        /// </summary>
        public int StartDownload(int StartSize, int StopSize)
        {
            if (!DownloadEnded)
            {
                endThread = true;
                Start_buff = StartSize;
                Stop_buff = StopSize;
                SpeedTimer.Enabled = true;
                download_thread = new Thread(new ThreadStart(downloadItemPart));
                download_thread.Start();
            }
            else
            {
                return -1;
            }
            return 0;
        }
        public int StartDownload()
        {
            if (!DownloadEnded)
            {
                // Setting endThread asks any earlier downloadItem thread to stop at its next
                // check; the new thread clears it again when downloadItem starts.
                endThread = true;
                SpeedTimer.Enabled = true;
                // A thread still running from before is resumed and waited for, so it sees
                // endThread and ends before the new one clears it; else both would write into BufferN.
                Thread previous = download_thread;
                if (previous != null) ResumeDownload();
                // The Join runs on the new thread, so the caller returns at once while the new
                // download waits for the old one.
                download_thread = new Thread(new ThreadStart(delegate { if (previous != null) previous.Join(); downloadItem(); }));
                download_thread.Start();
            }
            else
            {
                return -1;
            }
            return 0;
        }
        public int ResumeDownload()
        {
            // Acts only when the thread is suspended or about to be; download_thread must exist,
            // so StartDownload must have been called first.
            if ((download_thread.ThreadState & (ThreadState.Suspended | ThreadState.SuspendRequested)) != 0)
            {
                download_thread.Resume();
            }
            return 0;
        }
        public int PauseDownload()
        {
            // Acts when the thread is running, whether it is reading or sleeping between chunks or
            // retries (WaitSleepJoin).
            if ((download_thread.ThreadState & ~ThreadState.WaitSleepJoin) == ThreadState.Running)
            {
                // Suspend freezes the thread wherever it is, so one suspended while holding the
                // BufferN lock keeps it and ReadDownloadedBuffer waits until ResumeDownload.
                download_thread.Suspend();
            }
            return 0;
        }
        /// <summary>
        /// The worker notices endThread at its next check, closes its request and returns without
        /// setting DownloadEnded, so a later StartDownload can carry on from DownloadedSize.
        /// </summary>
        public int StopDownload()
        {
            endThread = true;
            SpeedTimer.Enabled = false;
            return 0;
        }
        /// <summary>
        /// Turns the bytes counted during one interval into a rate and a display string. Example:
        /// 65536 bytes in 500 ms gives 131072 byte/s, divided once by 1024 to 128, shown as "128
        /// KB/s". For 1000 bytes, 2000 byte/s becomes 1.953125 and is cut, not rounded, to "1.9
        /// KB/s".
        /// </summary>
        private void SpeedTick(Object sender, EventArgs e)
        {
            double time = SpeedTimer.Interval;
            double spd = 0;
            // Reading and resetting under the same lock as the worker's increment keeps bytes
            // added between the two steps from being lost.
            lock (SpeedTimer)
            {
                spd = speedDataBuffer / (time / 1000);
                speedDataBuffer=0;
            }
            string unit = " byte/s";
            if (spd > 1024)
            {
                unit = " KB/s";
                spd = spd / 1024;
            }
            if (spd > 1024)
            {
                unit = " MB/s";
                spd = spd / 1024;
            }
            // Only a '.' counts as the decimal point; under a culture that writes a comma, dot
            // stays -1 and the full unshortened number is shown.
            int dot = spd.ToString().LastIndexOf('.');
            if (dot > 0)
                speedP = spd.ToString().Substring(0, dot) + "." + spd.ToString().Substring(dot + 1, 1) + unit;
            else
                speedP = spd.ToString() + unit;
        }
        /// <summary>
        /// Makes one attempt, with no retries, to fetch the inclusive range from Start_buff to
        /// Stop_buff; for example 0 to 1023 asks for 1024 bytes. The range goes into a fresh
        /// BufferN, so offset 0 of the buffer corresponds to Start_buff. ItemSize becomes the
        /// length of the range response, and DownloadEnded is set once the stream is read to its
        /// end.
        /// </summary>
        void downloadItemPart()
        {
            HttpWebResponse httpResponse = null;
            try
            {
                    Stream responseStream = new MemoryStream();
                    BufferN=new MemoryStream();
                    DownloadedSize = 0;
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LinkD);
                        request.AllowWriteStreamBuffering = true;
                        if (UseProxy)
                        {
                            try
                            {
                                request.Proxy = ProxyC;
                            }
                            catch
                            {
                            }
                        }
                        // Both AddRange bounds are inclusive byte positions.
                        request.AddRange(Start_buff, Stop_buff);
                        httpResponse = (HttpWebResponse)request.GetResponse();
                        ItemSize = httpResponse.ContentLength;
                        responseStream = httpResponse.GetResponseStream();
                        byte[] buffer = new byte[32768];
                        int size = 0;
                        while ((size = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // A write that throws is retried until it succeeds, so no chunk is
                            // skipped.
                            bool keepTry = true;
                            while (keepTry)
                            {
                                try
                                {
                                    Monitor.Enter(BufferN);
                                        BufferN.Write(buffer, 0, size);
                                        DownloadedSize += size;
                                        keepTry = false;
                                    Monitor.Exit(BufferN);
                                }
                                catch { }
                            }
                        }
                        httpResponse.Close();
                        while (!DownloadEnded)
                        {
                            try
                            {
                                DownloadEnded = true;
                            }
                            catch { }
                        }
            }
            catch
            {
                // A failed request or read ends the thread with DownloadEnded still false.
                if (httpResponse != null) httpResponse.Close();
            }
        }
         /// <summary>
         /// Main download loop run by StartDownload(). It retries the first request every 200 ms
         /// until a response with a positive length arrives or endThread is set. It then appends
         /// chunks to BufferN, and after a read error reconnects with a range from DownloadedSize.
         /// When isConnected reports no connection it returns at once, leaving endThread true and
         /// stateP unchanged.
         /// </summary>
         void downloadItem()//thread
        {
            if (NavaConnection.isConnected())
            {
            stateP = "wait";
            Stream responseStream = new MemoryStream();
                Byte[] buffer = new byte[131972];
                HttpWebRequest request = null;
                HttpWebResponse httpResponse = null;
                // Marks the thread as running; a stop request made before this point is lost,
                // which is why StartDownload() joins an earlier thread before starting this one.
                endThread = false;
                    while (true)
                    {
                        try
                        {
                            if (endThread) 
                            {
                                if (httpResponse != null) httpResponse.Close();
                                if (request != null) request.Abort();
                                return;
                            }
                            request = (HttpWebRequest)WebRequest.Create(LinkD);
                            request.AllowWriteStreamBuffering = true;//give buffer in itself
                            if (UseProxy)
                                request.Proxy=ProxyC;
                            // On a restart after a stop, the range resumes from the bytes already
                            // held; with ItemSize 1000 and DownloadedSize 400 it asks for 400
                            // through 1000, and the server returns up to the last byte.
                            if (ItemSize > DownloadedSize)
                                request.AddRange(DownloadedSize, ItemSize);
                            stateP = "InProg";
                            httpResponse = (HttpWebResponse)request.GetResponse();
                            // A response with zero or unknown length (-1) is closed and retried
                            // rather than read.
                            if (request.HaveResponse && httpResponse.ContentLength>0)
                            {
                                stateP = "DownD";
                                break;
                            }
                        }
                        catch { }
                        Thread.Sleep(200);
                        if (httpResponse != null) httpResponse.Close();
                        if (request != null) request.Abort();
                    }
                    // Holds the whole AbsolutePath of the final response URI, after any redirect.
                    extention = httpResponse.ResponseUri.AbsolutePath;
                    // The response covers only what is left, so adding DownloadedSize gives the
                    // total: 400 held plus a 600-byte range response gives 1000.
                    ItemSize = httpResponse.ContentLength + DownloadedSize;
                    responseStream = httpResponse.GetResponseStream();
                    while (true)
                        try
                        {
                            if (endThread) break;
                            int size = 0;
                            while ((size = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                lock (SpeedTimer)
                                    speedDataBuffer += size;
                                // The 100 ms pause per chunk caps the rate at about one buffer per
                                // 100 ms whatever the connection allows.
                                Thread.Sleep(100);
                                if (endThread) break;
                                bool keepTry = true;
                                while (keepTry)
                                {
                                    // The lock is held only for the write and the count update, so
                                    // ReadDownloadedBuffer is blocked for one chunk at most.
                                    lock (BufferN)
                                        try
                                        {
                                            if (endThread) break;
                                            BufferN.Write(buffer, 0, size);
                                            DownloadedSize += size;
                                            keepTry = false;
                                        }
                                        catch { }
                                    if (!request.HaveResponse)
                                    {
                                        stateP = "Disc";
                                        while (true)//DownloadProblem
                                        {
                                            try
                                            {
                                                if (endThread) break;
                                                request = (HttpWebRequest)WebRequest.Create(LinkD);
                                                request.AllowWriteStreamBuffering = true;
                                                if (UseProxy)
                                                    request.Proxy=ProxyC;
                                                if (ItemSize > DownloadedSize)
                                                    request.AddRange(DownloadedSize, ItemSize);
                                                stateP = "InProg";
                                                httpResponse = (HttpWebResponse)request.GetResponse();
                                                if (request.HaveResponse)
                                                {
                                                    stateP = "DownD";
                                                    break;
                                                }
                                            }
                                            catch { }
                                            Thread.Sleep(200);
                                            if (httpResponse != null) httpResponse.Close();
                                            if (request != null) request.Abort();
                                        }
                                        ItemSize = httpResponse.ContentLength + DownloadedSize;
                                        responseStream = httpResponse.GetResponseStream();
                                    }
                                }
                            }
                            // Reached when the stream ends normally (Read returns 0) or a stop was
                            // seen; either way the outer retry loop ends.
                            break;
                        }
                        catch
                        {
                            // "Disc" is shown while reconnecting; the range starts at
                            // DownloadedSize, so bytes already in BufferN are not requested again.
                            stateP = "Disc";
                            httpResponse.Close();
                            while (true)//DownloadProblem
                            {
                                try
                                {
                                    if (endThread) break;
                                    request = (HttpWebRequest)WebRequest.Create(LinkD);
                                    request.AllowWriteStreamBuffering = true;
                                    if (UseProxy)
                                        request.Proxy=ProxyC;
                                    if (ItemSize > DownloadedSize)
                                        request.AddRange(DownloadedSize, ItemSize);
                                    stateP = "InProg";
                                    httpResponse = (HttpWebResponse)request.GetResponse();
                                    if (request.HaveResponse)
                                    {
                                        stateP = "DownD";
                                        break;
                                    }
                                }
                                catch { }
                                Thread.Sleep(200);
                                if (httpResponse != null) httpResponse.Close();
                                if (request != null) request.Abort();
                            }
                            // ItemSize is recomputed from the new response, because a ranged
                            // response's ContentLength counts only the remaining bytes.
                            ItemSize = httpResponse.ContentLength + DownloadedSize;
                            responseStream = httpResponse.GetResponseStream();
                        }
                    if (httpResponse != null) httpResponse.Close();
                    if (request != null) request.Abort();
                    stateP = "stopD";
                    // A stopped download returns here with DownloadEnded still false, so
                    // StartDownload() can resume it later.
                    if (endThread)
                    {
                        return;
                    }
                    while (!DownloadEnded)
                    {
                        try
                        {
                            DownloadEnded = true;
                        }
                        catch { }
                    }
                    // "COMP" with DownloadEnded set means BufferN holds the whole item; endThread
                    // goes back to true to show that no worker is running.
                    stateP = "COMP";
                endThread = true;
            }
        }
    }
}
