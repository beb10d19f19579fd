/*
 * Entity Framework reader that adds nothing to BaseReader; all reading comes from the base class.
 */
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;

namespace TORLATIX.Data.EF
{
    public class DataReader : BaseReader
    {
        /*
         * ---    
         * ctors        
         * ---        
         */
        public DataReader(DataConnector connector) : base(connector) { }
    }
}
