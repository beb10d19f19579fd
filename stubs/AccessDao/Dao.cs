// Stand-in for Microsoft.Office.Interop.Access.Dao, the COM interface of the Access database engine,
// which is not on this machine (nor is COM). Only the members that src/ calls; the engine cannot be
// created.
using System;

namespace Microsoft.Office.Interop.Access.Dao
{
    public enum DatabaseTypeEnum
    {
        dbVersion40,
        dbVersion120
    }

    public interface Database
    {
        void Close();
    }

    public interface _DBEngine
    {
        Database CreateDatabase(string name, string locale, DatabaseTypeEnum option);
    }

    public class DBEngineClass : _DBEngine
    {
        public DBEngineClass()
        {
            throw new NotSupportedException("The Access database engine (DAO) is not available on this machine.");
        }

        public Database CreateDatabase(string name, string locale, DatabaseTypeEnum option) => throw new NotSupportedException();
    }
}
