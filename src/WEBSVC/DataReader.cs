/*
 * Reader for web-service sources that relies entirely on BaseReader behaviour.
 */
using TORLATIX.Core;
using System.Data.Common;

namespace TORLATIX.Data.WEBSVC
{
    public class DataReader : BaseReader
    {
        public DataReader(DataConnector connector) : base(connector)
        {
        }
    }
}
