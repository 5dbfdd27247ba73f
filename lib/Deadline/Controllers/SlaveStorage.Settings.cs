using System.Collections.Generic;
using System.Linq;

using Deadline.Slaves;

namespace Deadline.Controllers
{
    public partial class SlaveStorage
    {
        /// <summary>
        /// Gives the workers' settings the new names of their renamed pools and groups (old name to new name).
        /// </summary>
        public void RenamePoolsAndGroups( IReadOnlyDictionary<string, string> pools, IReadOnlyDictionary<string, string> groups )
        {
            foreach( SlaveSettings settings in m_settings.GetAll() )
            {
                string[] newPools = settings.Pools.Select( p => pools.GetValueOrDefault( p, p ) ).ToArray();
                string[] newGroups = settings.Groups.Select( g => groups.GetValueOrDefault( g, g ) ).ToArray();
                if( !newPools.SequenceEqual( settings.Pools ) || !newGroups.SequenceEqual( settings.Groups ) )
                {
                    settings.Pools = newPools;
                    settings.Groups = newGroups;
                    SaveSlaveSettings( settings );
                }
            }
        }
    }
}
