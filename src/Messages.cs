/*
 * Data shapes with public fields and no behaviour of their own, serialized by Newtonsoft.Json
 * under their field names. ApiMsg holds request and response envelopes, and AppMsg holds the
 * records inside them.
 */
using System.Collections.Generic;

namespace ApiMsg
{
    public class AuthRequest
    {
        public string user, password, domain;
        public bool includeUserInfo;
    }

    public class AuthResponse
    {
        public AppMsg.LDAPUserInfo info;
    }

    public class UserInfoResponse
    {
        public AppMsg.LDAPUserInfo info;
    }

    public class LDAPSearchRequest
    {
        public AppMsg.LDAPSearchInfo searchInfo;
    }

    public class LDAPUserSearchResponse
    {
        public List<AppMsg.LDAPUserInfo> userList;
    }

    public class LDAPGroupSearchResponse
    {
        public List<AppMsg.LDAPGroupInfo> groupList;
    }

    public class LDAPServiceSearchResponse
    {
        public List<AppMsg.LDAPServiceInfo> spnList;
    }

    public class LDAPServerSearchResponse
    {
        public List<AppMsg.LDAPServerInfo> servers;
    }
}

namespace AppMsg
{
    public class LDAPUserInfo
    {
        /// <summary>
        /// uGUID and uSID carry text forms such as "22222222-0000-4000-8000-000000000001" and
        /// "S-1-5-21-1000-2000-3000-1001", as the tests expect.
        /// </summary>
        public string alias, email, uGUID, fullname, userDomain, uSID;
        public List<LDAPProp> customProps;
        public List<LDAPGroupInfo> groups;
        public ADSIDInfo sidInfo;
    }

    public class LDAPGroupInfo
    {
        public string groupname, email, guid;
        public List<LDAPProp> props;
    }

    public class LDAPProp
    {
        public string name, value;
    }

    public class ADSIDInfo
    {
        public List<string> gSIDs;
    }

    public class LDAPSearchInfo
    {
        /// <summary>
        /// Service account and server for a search; in the tests, server is given as "host:port".
        /// </summary>
        public string serviceUser, servicePass, domain, server;
        public bool secure;
        public int serviceType;
        /// <summary>
        /// filter is an extra LDAP filter clause, dn an optional search base, and propsToFetch
        /// names extra attributes returned as props.
        /// </summary>
        public string filter, dn;
        public List<string> propsToFetch;
    }

    public class LDAPServiceInfo
    {
        public string name, email;
        public List<LDAPProp> props;
    }

    public class LDAPServerInfo
    {
        public string cn, hostName, canonicalName;
        public List<LDAPProp> customProps;
    }

    public class DomainInfo
    {
        public string domainName;
        /// <summary>
        /// WebUtilities skips entries with isCS set when matching domains, and secureLDAP means on
        /// only at 1. baseDN is read by CommServeRESTApiDBContext.GetBaseDNForDomain.
        /// </summary>
        public bool isCS;
        public int serviceType;
        public string server, hostName, serviceUserName, servicePassword;
        public int secureLDAP, providerId;
        public string baseDN;
        public Dictionary<string, string> attributeMap;
    }
}
