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
    public class Data
    {
        /*
         * ---    
         * Constants        
         * --- 
         */ 
        public const Int32 ERRNO_BASE = 0x30000;

        /*
         * ---    
         * Versioning        
         * --- 
         */ 
        public static string[] AssemblyInfo
        {
            // Builds a new array on every access. Index 0 is the assembly name used as the error
            // source and in logging file names.
            get
            {
                return (new string[] { "TORLATIX.Data", "2023.15.2.179", "Data,Datenbanken,SQL,Connection" });
            }
        }
        /*
         * ---    
         * Methoden        
         * ---
        */
        /// <summary>
        /// Fabrik für Fehlerobjekte.
        /// </summary>
        public static Exception GenerateError(string file, string method, Int32 errorNo, Exception exc, params object[] parameters)
        {
            return Core.Core.GenerateError(AssemblyInfo[0], file, method, errorNo, exc, parameters);
        }
    }
}
