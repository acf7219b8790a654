// Stand-in for the web server that loads CVWebHandlerBase handlers, which is not to be had here:
// only the members that AuthHandler uses. examples/WebHost does the serving.
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Handlers
{
    public class CVWebHandlerBase
    {
        public HttpContext Context { get; set; }

        public T GetService<T>()
        {
            return (T)Context.RequestServices.GetService(typeof(T));
        }
    }
}

namespace GALLANIX.WebServer.Services
{
    public enum Severity
    {
        Debug,
        Information,
        Error
    }

    public static class Logger
    {
        public static void Write(Severity severity, string message, string method)
        {
            Console.WriteLine($"{DateTime.Now:O} {severity} {method}: {message}");
        }
    }

    public interface ICommServeRESTApiDBContext
    {
        string GetBaseDNForDomain(string domain);
    }

    public class CommServeRESTApiDBContext : ICommServeRESTApiDBContext
    {
        public string GetBaseDNForDomain(string domain)
        {
            return pelvevel.utils.WebUtilities.GetDomainMap().Values.FirstOrDefault(item => string.Equals(item.domainName, domain, StringComparison.OrdinalIgnoreCase))?.baseDN;
        }
    }
}
