/*
 * Holds settings for a startup flag, a count, a save folder and an optional HTTP proxy, filled
 * with defaults or caller-given values.
 */
using System.Net;

namespace NavaUi
{
    public class SettingN
    {
        public bool StartUp;
        public int NavaNum;
        public string SaveAddress;
       
        public bool httpProxy;
        public WebProxy ProxySet;

        public SettingN()
        {
            StartUp = true;
            NavaNum = 8;
            // The default folder is NavaDownloads under the user's Personal folder, with a
            // trailing backslash.
            SaveAddress = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\NavaDownloads\";
            httpProxy = false;
        }
        /// <summary>
        /// Neither constructor sets ProxySet, so it stays null until it is assigned.
        /// </summary>
        public SettingN(bool startUp, int navaNum, string saveAddress, bool httpProxy)
        {
            StartUp = startUp; NavaNum = navaNum; SaveAddress = saveAddress;
            this.httpProxy = httpProxy;
        }
    }
}
