// The start: does the part of the web server that loads CVWebHandlerBase handlers, and no more.
// POST /{method} with a JSON array of that AuthHandler method's arguments answers its result, and its out argument.
using System.Reflection;
using GALLANIX.WebHandler.Auth;
using GALLANIX.WebServer.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<ICommServeRESTApiDBContext, CommServeRESTApiDBContext>();
WebApplication app = builder.Build();

app.MapPost("/{method}", async (HttpContext context, string method) =>
{
    MethodInfo info = typeof(AuthHandler).GetMethod(method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
    if (info == null)
    {
        return Results.NotFound();
    }

    JArray body = JArray.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
    ParameterInfo[] parameters = info.GetParameters();
    object[] arguments = parameters.Select(p => p.IsOut ? null : body[p.Position].ToObject(p.ParameterType)).ToArray();
    Dictionary<string, object> answer = new Dictionary<string, object>();
    answer["result"] = info.Invoke(new AuthHandler { Context = context }, arguments);
    foreach (ParameterInfo parameter in parameters.Where(p => p.IsOut))
    {
        answer[parameter.Name] = arguments[parameter.Position];
    }
    return Results.Content(JsonConvert.SerializeObject(answer), "application/json");
});

app.Run();
