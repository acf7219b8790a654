/*
 * Authenticates users against an LDAP directory and reads users, groups, service accounts and
 * computers from it through System.DirectoryServices.Protocols. AuthenticateAgainstAD must run
 * first. It fixes the server, port and SSL setting, derives BaseDN if none is set, and keeps the
 * bound connection that every search then uses. The Authenticate*User methods look a user up over
 * that connection and prove the password with a second bind as the found entry. Filters are built
 * by Equal, And and Escape, and every attribute name passes through Map so AttributeMap can rename
 * it; values are read as bytes and turned into text by ToText.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;

namespace DM2WebLib.Security
{
    public class DirectoryUserInfo
    {
        public string UserName, UserEmail, UserGuid;
        public Dictionary<string, string> Props;
    }

    public class DirectoryGroupInfo
    {
        public string GroupName, GroupEmail;
        public Dictionary<string, string> Props;
    }

    public class DirectoryServiceInfo
    {
        public string ServiceName, ServiceEmail;
        public Dictionary<string, string> Props;
    }

    public class DirectoryServerInfo
    {
        public string Name, HostName, CanonicalName;
        public Dictionary<string, string> Props;
    }

    public class DirectoryObject
    {
        public string objectName, objectGuid;
    }

    public class Authenticator : IDisposable
    {
        /// <summary>
        /// Every connection Bind creates, including ones whose bind failed, so Dispose can release
        /// them all.
        /// </summary>
        private readonly List<LdapConnection> _connections = new List<LdapConnection>();
        /// <summary>
        /// Bound by AuthenticateAgainstAD; Search sends every request over it, so any search needs
        /// that call to have succeeded first.
        /// </summary>
        private LdapConnection _connection;
        /// <summary>
        /// Host and port chosen by AuthenticateAgainstAD and reused by every later Bind, together
        /// with _useSSL.
        /// </summary>
        private LdapDirectoryIdentifier _server;
        private bool _useSSL;
        private string _searchUserName;
        /// <summary>
        /// Entry loaded by the SearchUserName setter; null when no user matched, and the reading
        /// properties then return empty strings.
        /// </summary>
        private SearchResultEntry _user;

        public string ADServerName { get; set; }
        public string BaseDN { get; set; }
        /// <summary>
        /// Optional renaming applied by Map to every filter name and requested attribute; null
        /// leaves all names unchanged.
        /// </summary>
        public Dictionary<string, string> AttributeMap { get; set; }

        #region Binding

        public bool AuthenticateAgainstAD(string user, string password, string domain, bool useSSL, int serviceType, string hostName)
        {
            // ADServerName wins over hostName. Text after the last colon is the port, so
            // "localhost:3890" gives host "localhost" and port 3890; a bare host gets 636 with SSL
            // or 389 without.
            string server = string.IsNullOrEmpty(ADServerName) ? hostName : ADServerName;
            int colon = server.LastIndexOf(':');
            _server = colon < 0 ? new LdapDirectoryIdentifier(server, useSSL ? 636 : 389) : new LdapDirectoryIdentifier(server.Substring(0, colon), int.Parse(server.Substring(colon + 1)));
            _useSSL = useSSL;
            if (string.IsNullOrEmpty(BaseDN))
            {
                // Derived only when no BaseDN was set: "example.com" becomes "dc=example,dc=com".
                BaseDN = "dc=" + domain.Replace(".", ",dc=");
            }

            // A user containing '=' is bound as a distinguished name as given, any other as
            // "user@domain". Only a rejected password yields false; other directory errors
            // propagate from Bind.
            _connection = Bind(user.Contains('=') ? user : user + "@" + domain, password);
            return _connection != null;
        }

        public bool AuthenticateDynamicLDAPUser(string username, string password, string domain, bool useSSL)
        {
            // domain and useSSL are not read here. The server, SSL setting and search connection
            // come from the earlier AuthenticateAgainstAD call, and these methods differ only in
            // the login attribute.
            return AuthenticateUser("sAMAccountName", username, password);
        }

        public bool AuthenticateOpenLDAPUser(string username, string password, string domain, bool useSSL)
        {
            return AuthenticateUser("uid", username, password);
        }

        public bool AuthenticateJumpCloudUser(string username, string password, string domain, bool useSSL)
        {
            return AuthenticateUser("uid", username, password);
        }

        public bool AuthenticateOpenDirectoryUser(string username, string password, string domain, string hostName)
        {
            return AuthenticateUser("uid", username, password);
        }

        public bool AuthenticateOracleUser(string username, string password, string domain, bool useSSL)
        {
            return AuthenticateUser("cn", username, password);
        }

        private bool AuthenticateUser(string loginAttribute, string username, string password)
        {
            SearchResultEntry entry = FindEntry(loginAttribute, username);
            // The entry is found by its login attribute, and then its own DN is bound with the
            // password. An empty password is refused before binding because LDAP can treat a
            // simple bind with a name and no password as an unauthenticated bind that succeeds.
            return entry != null && !string.IsNullOrEmpty(password) && Bind(entry.DistinguishedName, password) != null;
        }

        private LdapConnection Bind(string user, string password)
        {
            // Each call opens a new connection using basic authentication, LDAP version 3 and the
            // stored SSL setting. The connection is recorded before binding so that Dispose also
            // closes failed ones.
            LdapConnection connection = new LdapConnection(_server, new NetworkCredential(user, password), AuthType.Basic);
            _connections.Add(connection);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.SecureSocketLayer = _useSSL;
            try
            {
                connection.Bind();
                return connection;
            }
            catch (LdapException ex) when (ex.ErrorCode == 49)    // invalidCredentials
            {
                // Only result code 49 becomes null; any other LdapException, such as an
                // unreachable server, reaches the caller.
                return null;
            }
        }

        public void Dispose()
        {
            foreach (LdapConnection connection in _connections)
            {
                connection.Dispose();
            }
            _connections.Clear();
        }

        #endregion

        #region Looked-up user

        public string SearchUserName
        {
            get { return _searchUserName; }
            set
            {
                _searchUserName = value;
                // Everything up to and including the first backslash is dropped, so
                // "EXAMPLE\alice" searches for "alice". A name with no backslash is used whole
                // because IndexOf returns -1. The lookup always uses sAMAccountName through Map
                // and loads the attributes the properties below read.
                _user = FindEntry("sAMAccountName", value.Substring(value.IndexOf('\\') + 1), "displayName", "mail", "objectGUID", "objectSid", "memberOf");
            }
        }

        /// <summary>
        /// These read from _user and give an empty string when no user was found or the attribute
        /// is absent.
        /// </summary>
        public string UserDisplayName { get { return Read(_user, "displayName"); } }

        public string SMTPAddress { get { return Read(_user, "mail"); } }

        public string ADUserGUID { get { return Read(_user, "objectGUID"); } }

        public string ADUserSID { get { return Read(_user, "objectSid"); } }

        public List<DirectoryObject> DirectoryUserGroups
        {
            // Each read re-runs one base-scope search for every memberOf value.
            get { return UserGroups().Select(group => new DirectoryObject { objectName = Read(group, "cn"), objectGuid = Read(group, "objectGUID") }).ToList(); }
        }

        public List<string> SIDList
        {
            get { return UserGroups().Select(group => Read(group, "objectSid")).ToList(); }
        }

        private IEnumerable<SearchResultEntry> UserGroups()
        {
            // Each memberOf value is a group DN, read with a base-scope search of that one entry,
            // so groups come back in memberOf order.
            return Values(_user, "memberOf").SelectMany(dn => Search(dn, "(objectClass=*)", new[] { "cn", "objectGUID", "objectSid" }, SearchScope.Base));
        }

        #endregion

        #region Searches

        public List<DirectoryUserInfo> GetAllUsers(string filter, List<string> props)
        {
            // A null filter adds nothing because string.Concat treats null as empty. For example,
            // And("(objectClass=user)", null) gives "(&(objectClass=user))".
            return SearchUsers(And(Equal("objectClass", "user"), filter), props);
        }

        public List<DirectoryGroupInfo> GetAllGroups(string filter, List<string> props)
        {
            // cn and mail are always requested alongside props because ToGroup reads them.
            return Search(BaseDN, And(Equal("objectClass", "group"), filter), Names(props, "cn", "mail")).Select(entry => ToGroup(entry, props)).ToList();
        }

        public DirectoryGroupInfo GetGroup(string groupName, string filter, List<string> props)
        {
            SearchResultEntry entry = FindGroup(groupName, filter, Names(props, "cn", "mail"));
            return entry == null ? null : ToGroup(entry, props);
        }

        public List<DirectoryUserInfo> GetGroupUsers(string groupName, List<string> props)
        {
            SearchResultEntry group = FindGroup(groupName, null, new[] { "cn" });
            // Members are the users whose memberOf holds the group's DN. An unknown group gives an
            // empty list, not null.
            return group == null ? new List<DirectoryUserInfo>() : SearchUsers(And(Equal("objectClass", "user"), Equal("memberOf", group.DistinguishedName)), props);
        }

        public List<DirectoryServiceInfo> GetAllSPN(string filter, List<string> props)
        {
            // A presence test on the mapped servicePrincipalName, left unescaped so "*" stays a
            // wildcard. It matches every entry with at least one SPN, whatever its objectClass.
            string condition = "(" + Map("servicePrincipalName") + "=*)";
            return Search(BaseDN, And(condition, filter), Names(props, "sAMAccountName", "mail")).Select(entry => new DirectoryServiceInfo
            {
                ServiceName = Read(entry, "sAMAccountName"),
                ServiceEmail = Read(entry, "mail"),
                Props = Props(entry, props)
            }).ToList();
        }

        public List<DirectoryServerInfo> GetAllServers(string dn, string filter, List<string> props)
        {
            // A null or empty dn searches from BaseDN.
            string searchBase = string.IsNullOrEmpty(dn) ? BaseDN : dn;
            return Search(searchBase, And(Equal("objectClass", "computer"), filter), Names(props, "cn", "dNSHostName", "canonicalName")).Select(entry => new DirectoryServerInfo
            {
                Name = Read(entry, "cn"),
                HostName = Read(entry, "dNSHostName"),
                CanonicalName = Read(entry, "canonicalName"),
                Props = Props(entry, props)
            }).ToList();
        }

        public string GetAliasForPrimaryEmail(string email)
        {
            // Matches either mail or a proxyAddresses value with the "SMTP:" prefix, both escaped.
            // The first matching user is used, and null means none matched.
            string address = "(|" + Equal("mail", email) + Equal("proxyAddresses", "SMTP:" + email) + ")";
            SearchResultEntry entry = Search(BaseDN, And(Equal("objectClass", "user"), address), new[] { "sAMAccountName" }).FirstOrDefault();
            return entry == null ? null : Read(entry, "sAMAccountName");
        }

        private List<DirectoryUserInfo> SearchUsers(string filter, List<string> props)
        {
            return Search(BaseDN, filter, Names(props, "sAMAccountName", "mail", "objectGUID")).Select(entry => new DirectoryUserInfo
            {
                UserName = Read(entry, "sAMAccountName"),
                UserEmail = Read(entry, "mail"),
                UserGuid = Read(entry, "objectGUID"),
                Props = Props(entry, props)
            }).ToList();
        }

        private DirectoryGroupInfo ToGroup(SearchResultEntry entry, List<string> props)
        {
            return new DirectoryGroupInfo { GroupName = Read(entry, "cn"), GroupEmail = Read(entry, "mail"), Props = Props(entry, props) };
        }

        private SearchResultEntry FindGroup(string groupName, string filter, string[] names)
        {
            // Escape inside Equal makes the name literal, so "*" matches only a group actually
            // named "*".
            return Search(BaseDN, And(Equal("objectClass", "group"), Equal("cn", groupName), filter), names).FirstOrDefault();
        }

        private SearchResultEntry FindEntry(string attribute, string value, params string[] names)
        {
            // Returns the first entry or null; names lists the attributes to fetch.
            return Search(BaseDN, Equal(attribute, value), names).FirstOrDefault();
        }

        private List<SearchResultEntry> Search(string searchBase, string filter, string[] names, SearchScope scope = SearchScope.Subtree)
        {
            // Names are mapped here, so callers pass the unmapped names that Read and Props also
            // use. Scope defaults to Subtree; UserGroups passes Base.
            SearchRequest request = new SearchRequest(searchBase, filter, scope, names.Select(Map).ToArray());
            return ((SearchResponse)_connection.SendRequest(request)).Entries.Cast<SearchResultEntry>().ToList();
        }

        #endregion

        #region Attributes and filters

        private string Map(string name)
        {
            string mapped;
            // A name missing from the map passes through unchanged: with {"uid": "login"},
            // Map("uid") is "login" and Map("mail") stays "mail".
            return AttributeMap != null && AttributeMap.TryGetValue(name, out mapped) ? mapped : name;
        }

        private static string[] Names(List<string> props, params string[] names)
        {
            // props may repeat a fixed name, and such duplicates are sent in the request as they
            // are.
            return props == null ? names : names.Concat(props).ToArray();
        }

        private Dictionary<string, string> Props(SearchResultEntry entry, List<string> props)
        {
            // Duplicate names are dropped and names with no value are left out, so a missing
            // attribute is absent rather than empty. Keys stay unmapped.
            return (props ?? new List<string>()).Distinct().Where(name => Values(entry, name).Any()).ToDictionary(name => name, name => Read(entry, name));
        }

        private string Read(SearchResultEntry entry, string name)
        {
            // Multiple values are joined with commas: "a" and "b" give "a,b", and no values give
            // an empty string.
            return string.Join(",", Values(entry, name));
        }

        private IEnumerable<string> Values(SearchResultEntry entry, string name)
        {
            // The mapped name locates the attribute, but ToText gets the unmapped name so the GUID
            // and SID conversions follow the logical name.
            DirectoryAttribute attribute = entry == null ? null : entry.Attributes[Map(name)];
            if (attribute == null)
            {
                return Enumerable.Empty<string>();
            }
            return attribute.GetValues(typeof(byte[])).Cast<byte[]>().Select(value => ToText(name, value));
        }

        private static string ToText(string name, byte[] value)
        {
            if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase) && value.Length == 16)
            {
                // Only a 16-byte value is turned into a GUID, using the Guid(byte[]) constructor;
                // any other length falls through to UTF-8.
                return new Guid(value).ToString();
            }
            if (name.Equals("objectSid", StringComparison.OrdinalIgnoreCase))
            {
                // Byte 0 is the revision, byte 1 the count of sub-authorities and bytes 2 to 7 a
                // big-endian 48-bit authority, followed by 32-bit sub-authorities from offset 8.
                // For example, revision 1, count 1, authority bytes 0,0,0,0,0,5 and sub-authority
                // bytes 32,0,0,0 give "S-1-5-32".
                long authority = 0;
                for (int i = 2; i < 8; i++)
                {
                    authority = authority * 256 + value[i];
                }
                StringBuilder sid = new StringBuilder("S-" + value[0] + "-" + authority);
                for (int i = 0; i < value[1]; i++)
                {
                    sid.Append("-" + BitConverter.ToUInt32(value, 8 + 4 * i));
                }
                return sid.ToString();
            }
            // Every other attribute is decoded as UTF-8.
            return Encoding.UTF8.GetString(value);
        }

        private string Equal(string name, string value)
        {
            // Only the value is escaped; the mapped name is inserted as is.
            return "(" + Map(name) + "=" + Escape(value) + ")";
        }

        private static string And(params string[] conditions)
        {
            // Null conditions vanish, so an optional caller filter can be passed straight in.
            return "(&" + string.Concat(conditions) + ")";
        }

        // RFC 4515: a value in a filter escapes '*', '(', ')', '\' and NUL as a backslash and two hex digits.
        private static string Escape(string value)
        {
            // Each listed character becomes a backslash and two lowercase hex digits, so "a*b"
            // gives "a\2ab" and "(x)" gives "\28x\29". All other characters are copied unchanged.
            StringBuilder result = new StringBuilder();
            foreach (char c in value)
            {
                result.Append("*()\\\0".IndexOf(c) < 0 ? c.ToString() : "\\" + ((int)c).ToString("x2"));
            }
            return result.ToString();
        }

        #endregion
    }
}
