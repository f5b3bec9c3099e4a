using System.Configuration;

namespace PeldaLin.IEDP.DataProveder.Service
{
    /// <summary>
    /// Gives the program's code the connection to the IEDP database.
    /// </summary>
    public class DataProviderService
    {
        /// <summary>
        /// The connection string named IEDP in the running program's .config file.
        /// </summary>
        public string GetConnectionString()
        {
            return ConfigurationManager.ConnectionStrings["IEDP"].ConnectionString;
        }
    }
}
