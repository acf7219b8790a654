/*
 * Authenticates users and reads user, group, service-principal and server entries from directory
 * providers. Each operation first binds an Authenticator with a service account and then runs the
 * user check or query on that same bound instance. AuthenticateDomainUser and GetUserInfoForDomain
 * do this from per-domain settings that WebUtilities resolves. GetAuthenticator does it from the
 * connection details in a search request. For OpenLDAP, the base DN is read from a database
 * context before binding. Authenticators are created per call and disposed by using blocks, and
 * most failures are logged and returned as false, null or a response left unfilled.
 */
using System;
using System.Collections.Generic;
using ApiMsg;
using AppMsg;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using DM2WebLib.Security;
using DM2WebLib.Security.utils;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace GALLANIX.WebHandler.Auth
{
    /// <summary>
    /// Serves directory requests for the web layer; it inherits Logger and GetService from its base
    /// handler.
    /// </summary>
    public class AuthHandler : CVWebHandlerBase
    {
        #region IRISAPI Service

        /// <summary>
        /// Returns true once the password is accepted by any of the directory configurations
        /// resolved for the user and domain, and optionally fills response.info with that user's
        /// profile.
        /// </summary>
        public bool AuthLDAPUser(AuthRequest request, out AuthResponse response)
        {
            Logger.Write(Severity.Information, "LDAP Auth Request Received for user : " + request.user + " domain: " + request.domain, "AuthLDAPUser");
            // Assigned before the try so the out parameter is set on every path, including when an
            // exception is caught below.
            response = new AuthResponse();

            try
            {
                string username = request.user;
                string password = GetPassword(request.password);
                // One user and domain can resolve to several configuration items, and they are
                // tried in list order.
                List<UserDomainItem> userDomainList = GetDomainInfo(username, request.domain);

                foreach (UserDomainItem userDomain in userDomainList)
                {
                    // The first item that accepts the credentials wins, and later items are never
                    // tried; failures in earlier items are only logged.
                    bool isValid = AuthenticateDomainUser(username, password, request.domain, userDomain);
                    if (isValid == true)
                    {
                        Logger.Write(Severity.Information, "LDAP Auth Request Successful.", "AuthLDAPUser");
                        if (request.includeUserInfo)
                        {
                            response.info = new LDAPUserInfo();
                            // The result of GetUserInfoForDomain is ignored, so the method still
                            // returns true when the profile lookup fails, leaving response.info
                            // empty or partly filled.
                            GetUserInfoForDomain(userDomain, response.info);
                        }
                        return isValid;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Exception during AD user authentication : " + ex.Message, "AuthLDAPUser");
                Logger.Write(Severity.Error, "Stack Trace " + ex.StackTrace, "AuthLDAPUser");
            }

            Logger.Write(Severity.Error, "LDAP Auth Request Failed for user : " + request.user + " domain " + request.domain, "AuthLDAPUser");

            // Reached when no configuration item was found, none accepted the password, or an
            // exception escaped the loop.
            return false;
        }

        /// <summary>
        /// Looks up a user's profile across every configuration item for the user and domain,
        /// without checking a password.
        /// </summary>
        public UserInfoResponse GetLDAPUserInfo(string userName, string domain)
        {
            Logger.Write(Severity.Information, "Get LDAP User Info Request received for user " + userName + " domain " + domain, "GetLDAPUserInfo");
            UserInfoResponse response = new UserInfoResponse();

            try
            {
                List<UserDomainItem> userDomainList = GetDomainInfo(userName, domain);

                // The loop has no break, so each successful item overwrites response.info. For
                // example, if two items both succeed, the second item's profile is returned.
                foreach (UserDomainItem userDomain in userDomainList)
                {
                    LDAPUserInfo ldapUserInfo = new LDAPUserInfo();
                    if (GetUserInfoForDomain(userDomain, ldapUserInfo))
                    {
                        Logger.Write(Severity.Information, "Successfully retrieved LDAP user info", "GetLDAPUserInfo");
                        response.info = ldapUserInfo;
                    }
                    else
                    {                        
                        Logger.Write(Severity.Error, "Failed to retrieve LDAP user info", "GetLDAPUserInfo");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Exception during AD user info fetch : " + ex.Message, "GetLDAPUserInfo");
                Logger.Write(Severity.Error, "Stack Trace " + ex.StackTrace, "GetLDAPUserInfo");
            }

            // Returned even when every lookup failed; in that case info is left as the constructor
            // set it.
            return response;
        }

        /// <summary>
        /// Finds the directory account whose primary email matches and returns its profile,
        /// scanning every configured domain until one yields a result.
        /// </summary>
        public UserInfoResponse GetEmailUserInfo(string email)
        {
            Logger.Write(Severity.Information, "Get LDAP User Info Request received for user email " +  email, "GetEmailUserInfo");
            UserInfoResponse response = new UserInfoResponse();

            try
            {
                Dictionary<string, DomainInfo> domainMap = pelvevel.utils.WebUtilities.GetDomainMap();
                foreach(var item in domainMap)
                {
                    var domain = item.Value;
                    // Domains flagged isCS are skipped and never contacted.
                    if (domain.isCS) continue;

                    Authenticator auth = null;
                    // The inner catch keeps one unreachable or misconfigured domain from stopping
                    // the scan of the remaining domains.
                    try
                    {                        
                        using (auth = new Authenticator())
                        {
                            // The domain's service user name is used as the lookup user to obtain
                            // connection settings, and only the first resulting item is used.
                            var domains = GetDomainInfo(domain.serviceUserName, domain.domainName);
                            // continue inside the using block still disposes the Authenticator
                            // before moving to the next domain.
                            if (domains.Count == 0) continue;

                            var domainInfo = domains[0];
                            auth.ADServerName = domainInfo.ADServer;
                            PopulateBaseDn(domainInfo.ServiceType, domainInfo.Domain, ref auth);
                            // SecureLDAP is an integer flag here, so only the value 1 turns on
                            // secure LDAP. ADServer is passed both as server name and as host.
                            if (auth.AuthenticateAgainstAD(domainInfo.ServiceUser, domainInfo.ServicePass, domainInfo.Domain, domainInfo.SecureLDAP == 1, domainInfo.ServiceType, domainInfo.ADServer))
                            {
                                // Maps the email to an account alias. An empty or null alias means
                                // this domain has no such user, and the scan continues.
                                string alias = auth.GetAliasForPrimaryEmail(email);
                                if (!string.IsNullOrEmpty(alias))
                                {
                                    UserDomainItem userDomain = new UserDomainItem(alias, domainInfo.Domain);
                                    // Fills connection details for the alias so
                                    // GetUserInfoForDomain can open its own second bind for the
                                    // profile read.
                                    pelvevel.utils.WebUtilities.populateUserDomainInformation(userDomain, true);

                                    LDAPUserInfo ldapUserInfo = new LDAPUserInfo();
                                    if (GetUserInfoForDomain(userDomain, ldapUserInfo))
                                    {
                                        response.info = ldapUserInfo;
                                        // Stops at the first domain that yields a profile, so
                                        // domain order in the map decides which account wins when
                                        // an email exists in several.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.Write(Severity.Error, string.Format("Failed to auth domain : {0}", item.Value), "GetEmailUserInfo");
                        Logger.Write(Severity.Error, "Error Message : " + ex.Message + " Stack Trace : " + ex.StackTrace, "GetEmailUserInfo");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Exception during AD user info fetch : " + ex.Message, "GetEmailUserInfo");
                Logger.Write(Severity.Error, "Stack Trace " + ex.StackTrace, "GetEmailUserInfo");
            }

            return response;
        }

        /// <summary>
        /// Lists users that match the request filter, copying each requested property as a
        /// name/value pair.
        /// </summary>
        public LDAPUserSearchResponse SearchUsers(LDAPSearchRequest request)
        {
            LDAPUserSearchResponse result = new LDAPUserSearchResponse();

            LDAPSearchInfo searchInfo = request.searchInfo;
            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                // A failed bind returns a response whose userList was never assigned, unlike a
                // successful search with no matches, which returns an empty list.
                if (auth == null)
                    return result;

                result.userList = new List<LDAPUserInfo>();

                var users = auth.GetAllUsers(searchInfo.filter, searchInfo.propsToFetch);

                foreach (var user in users)
                {
                    LDAPUserInfo lUser = new LDAPUserInfo();
                    lUser.alias = user.UserName;
                    lUser.email = user.UserEmail;
                    lUser.uGUID = user.UserGuid;
                    lUser.customProps = new List<LDAPProp>();
                    // Every returned property is copied, so the caller sees exactly the keys the
                    // directory returned for propsToFetch.
                    foreach (string key in user.Props.Keys)
                    {
                        LDAPProp prop = new LDAPProp();
                        prop.name = key;
                        prop.value = user.Props[key];
                        lUser.customProps.Add(prop);
                    }

                    result.userList.Add(lUser);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists groups that match the request filter, following the same bind, null-check and
        /// property-copy pattern as SearchUsers.
        /// </summary>
        public LDAPGroupSearchResponse SearchGroups(LDAPSearchRequest request)
        {   
            LDAPGroupSearchResponse result = new LDAPGroupSearchResponse();

            LDAPSearchInfo searchInfo = request.searchInfo;
            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                if (auth == null)
                    return result;

                result.groupList = new List<LDAPGroupInfo>();

                var groups = auth.GetAllGroups(searchInfo.filter, searchInfo.propsToFetch);

                foreach (var group in groups)
                {
                    LDAPGroupInfo lGroup = new LDAPGroupInfo();
                    lGroup.groupname = group.GroupName;
                    lGroup.email = group.GroupEmail;
                    lGroup.props = new List<LDAPProp>();
                    foreach (string key in group.Props.Keys)
                    {
                        LDAPProp prop = new LDAPProp();
                        prop.name = key;
                        prop.value = group.Props[key];
                        lGroup.props.Add(prop);
                    }
                    result.groupList.Add(lGroup);
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches one named group. A failed bind gives an empty response, but a group that is not
        /// found gives null.
        /// </summary>
        public LDAPGroupSearchResponse SearchForGroup(LDAPSearchRequest request, string groupName)
        {
            LDAPGroupSearchResponse result = new LDAPGroupSearchResponse();

            LDAPSearchInfo searchInfo = request.searchInfo;
            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                if (auth == null)
                    return result;

                result.groupList = new List<LDAPGroupInfo>();

                DirectoryGroupInfo group = auth.GetGroup(groupName, searchInfo.filter, searchInfo.propsToFetch);
                if (group == null)
                {
                    Logger.Write(Severity.Error, "Failed to find group", "SearchForGroup");
                    return null;
                }

                LDAPGroupInfo lGroup = new LDAPGroupInfo();
                lGroup.props = new List<LDAPProp>();

                foreach (string key in group.Props.Keys)
                {
                    // Logs each property name and value at information level before mapping it.
                    Logger.Write(Severity.Information,  "Found Property [" + key + "->" + group.Props[key], "SearchForGroup");
                    // The cn and mail properties, compared case-insensitively, fill the group name
                    // and email. Every key, including objectguid, is still added to props below.
                    if (key.Equals("objectguid", StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        if(key.Equals("cn", StringComparison.InvariantCultureIgnoreCase))                        
                        {
                            lGroup.groupname = group.Props[key];
                        }
                        else if (key.Equals("mail", StringComparison.InvariantCultureIgnoreCase))                        
                        {
                            lGroup.email = group.Props[key];
                        }
                    }

                    LDAPProp prop = new LDAPProp();
                    prop.name = key;
                    prop.value = group.Props[key];
                    lGroup.props.Add(prop);
                }

                result.groupList.Add(lGroup);
            }

            return result;
        }

        /// <summary>
        /// Reads one user's profile through the request's own service account; returns null when
        /// searchInfo is missing, the bind fails, or the user has no GUID.
        /// </summary>
        public UserInfoResponse SearchUser(string userName, LDAPSearchRequest request)
        {
            LDAPSearchInfo searchInfo = request.searchInfo;
            if (searchInfo == null)
                return null;

            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                if (auth == null)
                    return null;

                UserDomainItem item = new UserDomainItem(userName, searchInfo.domain);

                LDAPUserInfo userInfo = new LDAPUserInfo();
                // Passes provider id 0 and a UserDomainItem built only from the name and the
                // request domain.
                if (GetUserInfo(auth, item, 0, userInfo) == false)
                {
                    return null;
                }

                return new UserInfoResponse() { info = userInfo };
            }
        }

        /// <summary>
        /// Lists service principal entries that match the filter, mapping name, email and all
        /// returned properties.
        /// </summary>
        public LDAPServiceSearchResponse SearchSPN(LDAPSearchRequest request)
        {
            LDAPServiceSearchResponse result = new LDAPServiceSearchResponse();

            LDAPSearchInfo searchInfo = request.searchInfo;
            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                if (auth == null)
                    return result;

                var spnList = auth.GetAllSPN(searchInfo.filter, searchInfo.propsToFetch);

                result.spnList = new List<LDAPServiceInfo>();
                foreach (var li in spnList)
                {
                    LDAPServiceInfo lsi = new LDAPServiceInfo()
                    {
                        name = li.ServiceName,
                        email = li.ServiceEmail,
                        props = new List<LDAPProp>(),
                    };
                    foreach (string key in li.Props.Keys)
                    {
                        lsi.props.Add(new LDAPProp() { name = key, value = li.Props[key] });
                    }
                    result.spnList.Add(lsi);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists server entries; unlike the other searches it also passes searchInfo.dn to the
        /// query.
        /// </summary>
        public LDAPServerSearchResponse GetServerList(LDAPSearchRequest request)
        {
            LDAPServerSearchResponse result = new LDAPServerSearchResponse();

            LDAPSearchInfo searchInfo = request.searchInfo;
            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                if (auth == null)
                    return result;

                var serverList = auth.GetAllServers(searchInfo.dn, searchInfo.filter, searchInfo.propsToFetch);

                result.servers = new List<LDAPServerInfo>();
                foreach (var li in serverList)
                {
                    LDAPServerInfo lServer = new LDAPServerInfo()
                    {
                        cn = li.Name,
                        hostName = li.HostName,
                        canonicalName = li.CanonicalName,
                        customProps = new List<LDAPProp>(),
                    };
                    foreach (string key in li.Props.Keys)
                    {
                        lServer.customProps.Add(new LDAPProp() { name = key, value = li.Props[key] });
                    }
                    result.servers.Add(lServer);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists a group's members. Only propsToFetch is passed, not the filter, and the user GUID
        /// is not filled, unlike SearchUsers.
        /// </summary>
        public LDAPUserSearchResponse GetUsersForGroup(LDAPSearchRequest request, string groupName)
        {
            LDAPUserSearchResponse result = new LDAPUserSearchResponse();

            LDAPSearchInfo searchInfo = request.searchInfo;
            using (Authenticator auth = GetAuthenticator(searchInfo.serviceUser, searchInfo.servicePass, searchInfo.domain, searchInfo.server, searchInfo.secure, searchInfo.serviceType))
            {
                if (auth == null)
                    return result;

                var userList = auth.GetGroupUsers(groupName, searchInfo.propsToFetch);

                result.userList = new List<LDAPUserInfo>();
                foreach (var li in userList)
                {
                    LDAPUserInfo lUser = new LDAPUserInfo()
                    {
                        customProps = new List<LDAPProp>(),
                        alias = li.UserName,
                        email = li.UserEmail,
                    };
                    foreach (string key in li.Props.Keys)
                    {
                        lUser.customProps.Add(new LDAPProp() { name = key, value = li.Props[key] });
                    }
                    result.userList.Add(lUser);
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Returns the request password as received; AuthLDAPUser passes every password through
        /// here before use.
        /// </summary>
        private string GetPassword(string password)
        {
            return password;
        }

        /// <summary>
        /// Resolves the user and domain into zero or more configuration items (server, service
        /// account, provider type and so on) through WebUtilities.
        /// </summary>
        private List<UserDomainItem> GetDomainInfo(string userName, string domain)
        {
            return pelvevel.utils.WebUtilities.populateMultipleUserDomainInformation(new UserDomainItem(userName, domain), true);
        }

        /// <summary>
        /// Verifies credentials in two steps. First it binds with the configured service account,
        /// then it checks the user's password by the method for the provider type. The user check
        /// runs only if the first bind succeeds.
        /// </summary>
        private bool AuthenticateDomainUser(string username, string password, string domain, UserDomainItem userDomain)
        {
            bool result = false;

            Logger.Write(Severity.Information, $"Authenticating Domain user {username} domain {domain} with server {userDomain.ADServer} ProviderType {userDomain.ServiceType}", "AuthenticateDomainUser");

            Authenticator auth = null;
            using (auth = new Authenticator())
            {
                auth.ADServerName = userDomain.ADServer;
                // Attribute names from the configuration are applied before binding so lookups use
                // this provider's attribute mapping.
                auth.AttributeMap = userDomain.AttributeMap;
                // Must run before the bind so that an OpenLDAP base DN is in place for the user
                // check.
                PopulateBaseDn(userDomain.ServiceType, userDomain.Domain, ref auth);

                try
                {
                    if (auth.AuthenticateAgainstAD(userDomain.ServiceUser, userDomain.ServicePass, userDomain.Domain, userDomain.UseSecureLDAP, userDomain.ServiceType, userDomain.HostName))
                    {
                        Logger.Write(Severity.Information, "LDAP service account login successful. Authenticating user...", "AuthenticateDomainUser");

                        // Service types outside these six cases leave result false even after a
                        // successful service bind.
                        switch ((ProviderServiceType)userDomain.ServiceType)
                        {
                            case ProviderServiceType.ACTIVEDIRECTORY:
                            {
                                // Active Directory and GENERIC both use the same dynamic LDAP
                                // check.
                                result = auth.AuthenticateDynamicLDAPUser(username, password, domain, userDomain.UseSecureLDAP);
                                break;
                            }
                            case ProviderServiceType.OPENLDAP:
                            {
                                result = auth.AuthenticateOpenLDAPUser(username, password, domain, userDomain.UseSecureLDAP);
                                break;
                            }
                            case ProviderServiceType.JUMPCLOUD:
                            {
                                result = auth.AuthenticateJumpCloudUser(username, password, domain, userDomain.UseSecureLDAP);
                                break;
                            }
                            case ProviderServiceType.OPENDIRECTORY:
                            {
                                // Open Directory receives the host name instead of the secure-LDAP
                                // flag.
                                result = auth.AuthenticateOpenDirectoryUser(username, password, domain, userDomain.HostName);
                                break;
                            }            
                            case ProviderServiceType.ORACLE:
                            {
                                result = auth.AuthenticateOracleUser(username, password, domain, userDomain.UseSecureLDAP);
                                break;
                            }
                            case ProviderServiceType.GENERIC:
                            {
                                result = auth.AuthenticateDynamicLDAPUser(username, password, domain, userDomain.UseSecureLDAP);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(Severity.Error, "Exception during AD user validation : " + ex.Message, "AuthenticateDomainUser");
                    Logger.Write(Severity.Error, "Stack Trace " + ex.StackTrace, "AuthenticateDomainUser");
                }
            }

            // Logs the outcome, which is false on a failed bind, an unknown provider type or an
            // exception.
            Logger.Write(Severity.Information, $"Is Valid LDAP User : {result}", "AuthenticateDomainUser");
            return result;
        }

        /// <summary>
        /// For OpenLDAP only, loads the base DN stored for the domain from the database service and
        /// sets it on the Authenticator; other provider types are left untouched.
        /// </summary>
        private bool PopulateBaseDn(int providerType, string domain, ref Authenticator auth)
        {
            if (providerType == (int)ProviderServiceType.OPENLDAP)
            {
                ICommServeRESTApiDBContext csDBContext = GetService<ICommServeRESTApiDBContext>();
                string baseDn = csDBContext.GetBaseDNForDomain(domain);
                // A missing or empty stored value keeps whatever BaseDN the Authenticator already
                // had.
                if (!string.IsNullOrEmpty(baseDn))
                {
                    auth.BaseDN = baseDn;
                }

                Logger.Write(Severity.Debug, " Domain : " + domain + " , Base Dn : " + baseDn + ".", "PopulateBaseDn");
            }

            // Always returns true; callers do not check the result.
            return true;
        }

        /// <summary>
        /// Binds with the item's service account and, if that succeeds, fills userInfo via
        /// GetUserInfo; returns false on a failed bind or exception.
        /// </summary>
        private bool GetUserInfoForDomain(UserDomainItem userDomain, LDAPUserInfo userInfo)
        {
            Authenticator auth = null;
            using (auth = new Authenticator())
            {
                auth.ADServerName = userDomain.ADServer;
                auth.AttributeMap = userDomain.AttributeMap;
                PopulateBaseDn(userDomain.ServiceType, userDomain.Domain, ref auth);

                try
                {
                    if (auth.AuthenticateAgainstAD(userDomain.ServiceUser, userDomain.ServicePass, userDomain.Domain, userDomain.UseSecureLDAP, userDomain.ServiceType, userDomain.HostName))
                    {                        
                        return GetUserInfo(auth, userDomain, userDomain.ProviderId, userInfo);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(Severity.Error, "Exception during fetching user info : " + ex.Message, "GetUserInfoForDomain");
                    Logger.Write(Severity.Error, "Stack Trace " + ex.StackTrace, "GetUserInfoForDomain");
                }
            }

            return false;
        }

        bool GetUserInfo(Authenticator security, UserDomainItem item, int providerId, LDAPUserInfo uInfo)
        {
            string searchUserName = item.Domain + "\\" + item.User;
            // SearchUserName must be set before the GUID, display name and SMTP properties below
            // are read, since they are taken from that user.
            security.SearchUserName = searchUserName;
            string adUserGUID = security.ADUserGUID;
            string displayName = security.UserDisplayName;
            string email = security.SMTPAddress;

            // An empty GUID is treated as user not found, and uInfo is left untouched.
            if (!string.IsNullOrEmpty(adUserGUID))
            {
                try
                {
                    uInfo.alias = item.User;
                    var domainGrps = security.DirectoryUserGroups;

                    uInfo.groups = new List<LDAPGroupInfo>();
                    foreach (var domainGrp in domainGrps)
                    {
                        LDAPGroupInfo grp = new LDAPGroupInfo();
                        grp.groupname = domainGrp.objectName;
                        grp.guid = domainGrp.objectGuid;
                        uInfo.groups.Add(grp);
                    }

                    uInfo.fullname = displayName;
                    uInfo.uGUID = adUserGUID;
                    uInfo.email = email;
                    uInfo.userDomain = item.Domain;
                    uInfo.sidInfo = new ADSIDInfo();
                    // Group SIDs are copied into a new list, so later changes to SIDList on the
                    // Authenticator do not reach the response.
                    uInfo.sidInfo.gSIDs = new List<string>(security.SIDList);
                    uInfo.uSID = security.ADUserSID;
                }
                catch(Exception ex)
                {
                    Logger.Write(Severity.Error, "Exception occurred while getting details from the AD. [" + ex.Message + "]", "GetUserInfo");
                    Logger.Write(Severity.Error, "Stack Trace [" + ex.StackTrace + "]", "GetUserInfo");
                    // On an exception uInfo may already hold the alias and some groups even though
                    // false is returned.
                    return false;
                }
            }
            // True only when a GUID was found and every field was filled without an exception.
            return !string.IsNullOrEmpty(adUserGUID);
        }

        /// <summary>
        /// Creates an Authenticator bound with the given service account, or returns null. The
        /// caller owns a returned instance and disposes it. BaseDN and AttributeMap are not set
        /// here.
        /// </summary>
        private Authenticator GetAuthenticator(string serviceUser, string servicePassword, string domain, string server, bool useSSL, int serviceType)
        {
            Logger.Write(Severity.Information, $"Authenticating Domain user {serviceUser} domain {domain} with server {server} ProviderType {serviceType}", "GetAuthenticator");

            Authenticator result = new Authenticator();
            try
            {
                result.ADServerName = server;
                // The server value is used both as the directory server name and as the host
                // argument to the bind.
                if (result.AuthenticateAgainstAD(serviceUser, servicePassword, domain, useSSL, serviceType, server))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Failed to authenticate to AD for service user " + ex.Message + "\n " + ex.StackTrace, "GetAuthenticator");
            }

            // Disposed here on failure, so callers only ever dispose instances that bound
            // successfully.
            result.Dispose();
            return null;
        }
    }
}
