/*
 * Carries one domain name string, read and written through a plain property.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace SelbeRia.Modules
{
    public class DomainInfoData
    {
        string domainName;

        public string DomainName { get => domainName; set => domainName = value; }
    }
}
