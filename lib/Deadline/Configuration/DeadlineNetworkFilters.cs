using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Deadline.Configuration
{
    /// <summary>
    /// Which client addresses a server answers: when enabled, those that match the allow list (any, when it
    /// is empty) and not the deny list. Entries are addresses or CIDR ranges ("10.0.0.0/8").
    /// </summary>
    public class DeadlineNetworkFilters
    {
        public DeadlineNetworkFilters()
        {
        }

        public DeadlineNetworkFilters( bool enabled )
        {
            Enabled = enabled;
        }

        public bool Enabled { get; set; }

        public AddressList Whitelist { get; set; } = new AddressList();

        public AddressList Blacklist { get; set; } = new AddressList();

        public bool Test( string ipAddress )
        {
            if( !Enabled )
            {
                return true;
            }
            IPAddress address = IPAddress.Parse( ipAddress );
            // The IPv6 forms of this machine and of IPv4 clients count as their IPv4 addresses.
            address = IPAddress.IPv6Loopback.Equals( address ) ? IPAddress.Loopback : address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
            return ( Whitelist.CIDRs.Count == 0 || Whitelist.Matches( address ) ) && !Blacklist.Matches( address );
        }

        public class AddressList
        {
            public List<string> CIDRs { get; set; } = new List<string>();

            public bool Matches( IPAddress address )
            {
                return CIDRs.Any( c => IPNetwork.TryParse( c.Contains( '/' ) ? c : c + "/" + ( c.Contains( ':' ) ? 128 : 32 ), out IPNetwork network ) && network.Contains( address ) );
            }
        }
    }
}
