/*
 * Browser for web-service sources that inherits all browsing behaviour from BaseBrowser.
 */
using TORLATIX.Core;
using System.Data.Common;

namespace TORLATIX.Data.WEBSVC
{
    public class ServerBrowser : BaseBrowser
    {
        public ServerBrowser() : base()
        {
        }
    }
}
