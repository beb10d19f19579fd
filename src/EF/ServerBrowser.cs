/*
 * Entity Framework browser that takes all its browsing unchanged from BaseBrowser.
 */
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;

namespace TORLATIX.Data.EF
{
    public class ServerBrowser : BaseBrowser
    {
        public ServerBrowser() { }

    }
}
