using System;
using System.ServiceModel;

using TORLATIX.Core;

namespace TORLATIX.Data
{
    /// <summary>
    /// Grundlagen-Objekt für DataAccessComponent.
    /// - V10.4.0: Eigenes Error-Code-Schema.
    /// --> Data_Error_Code.txt, Data_Error_De.txt
    /// </summary>
    public static partial class Data
    {
        /*
         * ---    
         * Constants        
         * --- 
         */ 
        public const Int32 ERRNO_BASE = 0x30000;
    }
}
