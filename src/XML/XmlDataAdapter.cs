/*
 * Data adapter for the XML source that adds nothing to DbDataAdapter beyond a public constructor.
 */
using System.Data.Common;

namespace TORLATIX.Data.XML
{

    public class XmlDataAdapter : DbDataAdapter
    {
        public XmlDataAdapter() : base()
        {

        }
    }

}
