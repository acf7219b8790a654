/*
 * xUnit tests call AuthHandler's methods directly and check the answers against the directory's
 * seed data. That data holds the users alice, bob and carol, the groups staff and admins, the
 * service account svc-web and the computer web01. The handler gets a DefaultHttpContext whose
 * RequestServices registers CommServeRESTApiDBContext, because CVWebHandlerBase.GetService
 * resolves services from there. Searches are built by the Search helper, so each test varies only
 * the password or the filter.
 */
using System.Collections.Generic;
using System.Linq;
using ApiMsg;
using AppMsg;
using GALLANIX.WebHandler.Auth;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Security.Tests
{
    // Runs against the directory stand-in and its seed data: stubs/directory/run.sh dotnet test tests
    public class AuthHandlerTests
    {
        /// <summary>
        /// xUnit builds a fresh class instance for each test case, so every test gets its own
        /// handler; no request body is needed since methods are called directly.
        /// </summary>
        private readonly AuthHandler _handler = new AuthHandler
        {
            Context = new DefaultHttpContext
            {
                RequestServices = new ServiceCollection().AddSingleton<ICommServeRESTApiDBContext, CommServeRESTApiDBContext>().BuildServiceProvider()
            }
        };

        private static LDAPSearchRequest Search(string servicePass = "secret", string filter = null)
        {
            // Binds as the seed admin DN with the given password; serviceType 1 is
            // ACTIVEDIRECTORY, and cn and mail are fetched as custom props.
            return new LDAPSearchRequest
            {
                searchInfo = new LDAPSearchInfo
                {
                    serviceUser = "cn=admin,dc=example,dc=com", servicePass = servicePass, domain = "example.com",
                    server = "localhost:3890", serviceType = 1, filter = filter, propsToFetch = new List<string> { "cn", "mail" }
                }
            };
        }

        private static void AssertAlice(LDAPUserInfo info)
        {
            // Groups are expected in the order staff then admins, and gSIDs in that same order, so
            // any change in lookup order breaks these checks.
            Assert.Equal("alice", info.alias);
            Assert.Equal("alice@example.com", info.email);
            Assert.Equal("22222222-0000-4000-8000-000000000001", info.uGUID);
            Assert.Equal("S-1-5-21-1000-2000-3000-1001", info.uSID);
            Assert.Equal(new[] { "staff", "admins" }, info.groups.Select(group => group.groupname));
            Assert.Equal("11111111-0000-4000-8000-000000000001", info.groups[0].guid);
            Assert.Equal(new[] { "S-1-5-21-1000-2000-3000-1101", "S-1-5-21-1000-2000-3000-512" }, info.sidInfo.gSIDs);
        }

        [Fact]
        public void AuthLDAPUserReturnsTheUsersInfo()
        {
            AuthResponse response;
            // With includeUserInfo set, a successful login must also fill response.info.
            Assert.True(_handler.AuthLDAPUser(new AuthRequest { user = "alice", password = "alice-pass", domain = "example.com", includeUserInfo = true }, out response));
            AssertAlice(response.info);
        }

        /// <summary>
        /// A wrong password and an empty one must both fail. carol exists only under example.org,
        /// so her success shows the lookup uses that domain's base DN.
        /// </summary>
        [Theory]
        [InlineData("alice", "wrong", "example.com", false)]
        [InlineData("alice", "", "example.com", false)]
        [InlineData("carol", "carol-pass", "example.org", true)]
        public void AuthLDAPUserChecksThePasswordUnderTheDomainsBaseDN(string user, string password, string domain, bool expected)
        {
            AuthResponse response;
            Assert.Equal(expected, _handler.AuthLDAPUser(new AuthRequest { user = user, password = password, domain = domain }, out response));
        }

        [Fact]
        public void GetLDAPUserInfoReturnsTheUsersInfo()
        {
            LDAPUserInfo info = _handler.GetLDAPUserInfo("bob", "example.com").info;
            Assert.Equal("bob@example.com", info.email);
            Assert.Equal(new[] { "staff" }, info.groups.Select(group => group.groupname));
            // An unknown user yields a response whose info is null, not a null response.
            Assert.Null(_handler.GetLDAPUserInfo("nobody", "example.com").info);
        }

        /// <summary>
        /// The second case finds alice through a proxy address rather than her mail attribute.
        /// </summary>
        [Theory]
        [InlineData("alice@example.com", "alice")]
        [InlineData("a.smith@example.com", "alice")]
        [InlineData("nobody@example.com", null)]
        public void GetEmailUserInfoFindsTheUserByMailOrProxyAddress(string email, string expected)
        {
            Assert.Equal(expected, _handler.GetEmailUserInfo(email).info?.alias);
        }

        [Fact]
        public void SearchUsersAppliesTheFilter()
        {
            // The filter must narrow the search to exactly one user, and customProps must include
            // the requested mail.
            LDAPUserInfo user = Assert.Single(_handler.SearchUsers(Search(filter: "(mail=bob@example.com)")).userList);
            Assert.Equal("bob", user.alias);
            Assert.Equal("22222222-0000-4000-8000-000000000002", user.uGUID);
            Assert.Contains(user.customProps, prop => prop.name == "mail" && prop.value == "bob@example.com");
        }

        [Fact]
        public void SearchUsersWithARefusedServiceAccountFindsNothing()
        {
            // A service password the directory rejects must leave userList null instead of
            // throwing.
            Assert.Null(_handler.SearchUsers(Search("wrong")).userList);
        }

        [Fact]
        public void SearchGroupsListsTheGroups()
        {
            List<LDAPGroupInfo> groups = _handler.SearchGroups(Search()).groupList;
            Assert.Equal(new[] { "staff", "admins" }, groups.Select(group => group.groupname));
            Assert.Equal("staff@example.com", groups[0].email);
        }

        [Theory]
        [InlineData("admins", "admins@example.com")]
        [InlineData("nogroup", null)]
        [InlineData("*", null)]
        public void SearchForGroupFindsTheGroupByName(string groupName, string expectedEmail)
        {
            // The "*" case expects no group, so the name is matched literally rather than as a
            // wildcard. No match gives a null response, hence the ?. before groupList.
            Assert.Equal(expectedEmail, _handler.SearchForGroup(Search(), groupName)?.groupList[0].email);
        }

        [Fact]
        public void SearchUserReturnsTheUsersInfo()
        {
            AssertAlice(_handler.SearchUser("alice", Search()).info);
            // Unlike GetLDAPUserInfo, an unknown user here makes the whole response null.
            Assert.Null(_handler.SearchUser("nobody", Search()));
        }

        [Fact]
        public void SearchSPNListsTheServiceAccounts()
        {
            // svc-web is expected to be the only entry that has a service principal name.
            LDAPServiceInfo service = Assert.Single(_handler.SearchSPN(Search()).spnList);
            Assert.Equal("svc-web", service.name);
        }

        [Fact]
        public void GetServerListListsTheComputers()
        {
            LDAPServerInfo server = Assert.Single(_handler.GetServerList(Search()).servers);
            Assert.Equal("web01.example.com", server.hostName);
            // canonicalName comes back in domain/container/name form.
            Assert.Equal("example.com/Computers/web01", server.canonicalName);
        }

        [Fact]
        public void GetUsersForGroupListsTheMembers()
        {
            // Expects the members of staff in the order alice then bob.
            Assert.Equal(new[] { "alice", "bob" }, _handler.GetUsersForGroup(Search(), "staff").userList.Select(user => user.alias));
        }
    }
}
