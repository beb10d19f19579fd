using System.Data.Common;

namespace TORLATIX.Data.XML
{
    /// <summary>
    /// Reader type of XmlCommand.ExecuteReader; XML reading is not supported, so none is created.
    /// </summary>
    public abstract class XmlDataReader : DbDataReader
    {
    }
}
