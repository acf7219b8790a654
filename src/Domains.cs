/*
 * Describes the configured directory domains and copies one domain's connection settings onto a
 * UserDomainItem. WebUtilities reads domains.json beside the assembly on each call, skips entries
 * marked isCS and matches domainName case-insensitively. The populate methods then copy server,
 * host, service type, SSL flag, provider id and attribute map, and copy the service account only
 * when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppMsg;
using DM2WebLib.Security.utils;
using Newtonsoft.Json;

namespace DM2WebLib.Security
{
    public enum ProviderServiceType
    {
        /// <summary>
        /// Numbering starts at 1, so OPENLDAP is 2 and GENERIC is 6.
        /// </summary>
        ACTIVEDIRECTORY = 1,
        OPENLDAP,
        JUMPCLOUD,
        OPENDIRECTORY,
        ORACLE,
        GENERIC
    }
}

namespace DM2WebLib.Security.utils
{
    public class UserDomainItem
    {
        public UserDomainItem(string user, string domain)
        {
            User = user;
            Domain = domain;
        }

        public string User { get; set; }
        public string Domain { get; set; }
        public string ADServer { get; set; }
        public string HostName { get; set; }
        public string ServiceUser { get; set; }
        public string ServicePass { get; set; }
        public int ServiceType { get; set; }
        public int SecureLDAP { get; set; }
        /// <summary>
        /// Only the value 1 turns secure LDAP on; 0 or any other value leaves it off.
        /// </summary>
        public bool UseSecureLDAP { get { return SecureLDAP == 1; } }
        public int ProviderId { get; set; }
        public Dictionary<string, string> AttributeMap { get; set; }
    }
}

namespace pelvevel.utils
{
    public static class WebUtilities
    {
        public static Dictionary<string, DomainInfo> GetDomainMap()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(WebUtilities).Assembly.Location), "domains.json");
            // The file is read and parsed on every call, so edits apply without a restart;
            // File.ReadAllText throws if it is missing.
            return JsonConvert.DeserializeObject<Dictionary<string, DomainInfo>>(File.ReadAllText(path));
        }

        public static void populateUserDomainInformation(UserDomainItem item, bool fillServiceAccount)
        {
            // Only the first matching domain is used; with no match the item is left as it was.
            DomainInfo domain = GetDomains(item.Domain).FirstOrDefault();
            if (domain != null)
            {
                Populate(item, domain, fillServiceAccount);
            }
        }

        public static List<UserDomainItem> populateMultipleUserDomainInformation(UserDomainItem item, bool fillServiceAccount)
        {
            // Creates one fresh item per matching domain, carrying over only User and Domain; no
            // match gives an empty list.
            return GetDomains(item.Domain).Select(domain => Populate(new UserDomainItem(item.User, item.Domain), domain, fillServiceAccount)).ToList();
        }

        private static IEnumerable<DomainInfo> GetDomains(string domainName)
        {
            return GetDomainMap().Values.Where(domain => !domain.isCS && string.Equals(domain.domainName, domainName, StringComparison.OrdinalIgnoreCase));
        }

        private static UserDomainItem Populate(UserDomainItem item, DomainInfo domain, bool fillServiceAccount)
        {
            item.ADServer = domain.server;
            item.HostName = domain.hostName;
            item.ServiceType = domain.serviceType;
            item.SecureLDAP = domain.secureLDAP;
            item.ProviderId = domain.providerId;
            item.AttributeMap = domain.attributeMap;
            // Without the flag, ServiceUser and ServicePass keep whatever the item already held.
            // baseDN is never copied.
            if (fillServiceAccount)
            {
                item.ServiceUser = domain.serviceUserName;
                item.ServicePass = domain.servicePassword;
            }
            return item;
        }
    }
}
