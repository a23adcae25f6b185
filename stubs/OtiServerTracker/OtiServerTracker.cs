// Stand-in for the maker's server tracker, which no registry serves. ETTrendData loads it by
// reflection from its own folder; the connection string comes from the calling program's .config.
using System.Configuration;

namespace OtiServerTracker
{
    public enum DATABASE_ENTITIES { ETSNAPSHOT }

    public class DataConsistencyAccess
    {
        /// <summary>
        /// The connection string named after the entity in the program's connectionStrings; it
        /// must spell "database=&lt;name&gt;;", which the caller swaps for the database it wants.
        /// </summary>
        public ConnectionStringSettings GetConnectionStringSettings(uint serverId, DATABASE_ENTITIES entity, string dataBaseName)
        {
            return ConfigurationManager.ConnectionStrings[entity.ToString()];
        }
    }
}
