// Stand-in for the CredentialVault service, which cannot be had here: an in-memory minimal API that
// answers the routes CredentialVaultClient calls, with the client's own records as wire types.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CredentialVault.Client;

var app = WebApplication.CreateBuilder(args).Build();
var firstKey = app.Configuration["ApiKey"];
if (string.IsNullOrWhiteSpace(firstKey))
{
    Console.Error.WriteLine("No API key: start with --ApiKey <key> or set the environment variable ApiKey.");
    return 1;
}

var credentials = new ConcurrentDictionary<(string Application, string Environment, string Database, string Login), (string Password, DateTime UpdatedUtc)>();
// Keys made by POST api/keys, by id; revoking one removes it. The ApiKey setting's key has no id.
var keys = new ConcurrentDictionary<int, CreateApiKeyResponse>();
var lastId = 0;

app.Use(async (context, next) =>
{
    var key = context.Request.Headers["X-Api-Key"].ToString();
    if (key != firstKey && !keys.Values.Any(k => k.Key == key))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsync("Missing, unknown or revoked API key.");
        return;
    }
    await next(context);
});

app.MapPut("api/credentials", (SetCredentialRequest r) =>
{
    credentials[(r.Application, r.Environment, r.Database, r.Login)] = (r.Password, DateTime.UtcNow);
    return Results.NoContent();
});
app.MapGet("api/credentials", (string application, string environment, string database, string login) =>
    credentials.TryGetValue((application, environment, database, login), out var c)
        ? Results.Ok(new Credential(application, environment, database, login, c.Password))
        : Results.NotFound());
app.MapGet("api/credentials/logins", (string application, string environment, string database) =>
    credentials
        .Where(c => c.Key.Application == application && c.Key.Environment == environment && c.Key.Database == database)
        .Select(c => new CredentialInfo(application, environment, database, c.Key.Login, c.Value.UpdatedUtc))
        .ToList());
app.MapDelete("api/credentials", (string application, string environment, string database, string login) =>
    credentials.TryRemove((application, environment, database, login), out _) ? Results.NoContent() : Results.NotFound());

app.MapPost("api/keys", (CreateApiKeyRequest r) =>
{
    var created = new CreateApiKeyResponse(Interlocked.Increment(ref lastId), r.Name, r.Role, r.Application, r.Environment,
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
    keys[created.Id] = created;
    return created;
});
app.MapDelete("api/keys/{id:int}", (int id) => keys.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

app.Run();
return 0;
