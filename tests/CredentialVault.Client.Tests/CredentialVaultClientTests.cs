/*
 * Runs CredentialVaultClient end to end over HTTP against the in-memory server from stubs, which
 * VaultServer starts once per test class as an xUnit class fixture. Every test shares that one
 * server and its stored data. To keep their credentials from showing up in each other's results,
 * tests mostly write under their own application names. Client() builds a new client for each
 * call, using the fixture key or another key, so a test can act as a newly created or revoked key.
 * Apart from the HTTP calls, the tests also check the options validation in the DI registration
 * and the normalization of environment names.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CredentialVault.Client.Tests;

/// <summary>Le serveur de remplacement de stubs/, démarré sur 127.0.0.1 avec un port libre.</summary>
public sealed class VaultServer : IDisposable
{
    public const string ApiKey = "test-key";

    /// <summary>
    /// UseSetting puts the key into configuration. The stub's startup check then passes, and its
    /// header check accepts this key.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory =
        new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ApiKey", ApiKey));

    public VaultServer()
    {
        // UseKestrel makes the factory listen on a real socket instead of the in-memory test
        // server, so the client's own HttpClient can reach it. Port 0 lets the system choose a
        // free port. This call has to come before StartServer.
        _factory.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        _factory.StartServer();
    }

    /// <summary>
    /// The constructor starts the server first, so this gives the bound loopback address with the
    /// chosen port.
    /// </summary>
    public string BaseUrl => _factory.ClientOptions.BaseAddress.ToString();

    public void Dispose() => _factory.Dispose();
}

public sealed class CredentialVaultClientTests(VaultServer server) : IClassFixture<VaultServer>
{
    private const string Env = VaultEnvironments.Development;

    private CredentialVaultClient Client(string apiKey = VaultServer.ApiKey) => CredentialVaultClient.Create(server.BaseUrl, apiKey);

    [Fact]
    public async Task Create_WithoutTrailingSlash_ReachesServerWithKey() =>
        Assert.Empty(await CredentialVaultClient.Create(server.BaseUrl.TrimEnd('/'), VaultServer.ApiKey).ListAsync("create", Env, "db"));

    [Fact]
    public async Task AddCredentialVaultClient_ResolvedClientWorks()
    {
        using var provider = new ServiceCollection()
            .AddCredentialVaultClient(o => { o.BaseUrl = server.BaseUrl; o.ApiKey = VaultServer.ApiKey; })
            .BuildServiceProvider();
        var client = provider.GetRequiredService<ICredentialVaultClient>();
        await client.SetAsync("di", Env, "db", "user", "pw");
        Assert.Equal("pw", (await client.GetAsync("di", Env, "db", "user"))?.Password);
    }

    /// <summary>
    /// Each row blanks one of the two options, and registration throws right away without building
    /// a provider.
    /// </summary>
    [Theory]
    [InlineData("", "key")]
    [InlineData(" ", "key")]
    [InlineData("http://vault.test/", "")]
    [InlineData("http://vault.test/", "  ")]
    public void AddCredentialVaultClient_MissingBaseUrlOrApiKey_Throws(string baseUrl, string apiKey) =>
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddCredentialVaultClient(o => { o.BaseUrl = baseUrl; o.ApiKey = apiKey; }));

    [Fact]
    public async Task SetThenGet_RoundTripsEscapedNames_AndSetAgainReplaces()
    {
        var client = Client();
        // These names hold &, = and spaces, which would split or corrupt a query string. Getting
        // them back through the stub's query-bound GET shows the client escapes them.
        const string app = "a&b=c d", db = "d&b=e f", login = "l&o=g n";
        await client.SetAsync(app, Env, db, login, "first");
        // Credential is a record, so Equal compares all five fields by value.
        Assert.Equal(new Credential(app, Env, db, login, "first"), await client.GetAsync(app, Env, db, login));
        // A second PUT for the same four-part key overwrites the stored password instead of adding
        // an entry.
        await client.SetAsync(app, Env, db, login, "second");
        Assert.Equal("second", (await client.GetAsync(app, Env, db, login))?.Password);
    }

    [Fact]
    public async Task Get_UnknownCredential_ReturnsNull() =>
        Assert.Null(await Client().GetAsync("unknown", Env, "db", "nobody"));

    [Fact]
    public async Task List_ReturnsOnlyThatScope_WithUpdatedUtc()
    {
        var client = Client();
        // Taken before the first write, because the stub stamps UpdatedUtc at write time and each
        // stamp must fall between this and now.
        var before = DateTime.UtcNow;
        await client.SetAsync("list", Env, "db", "one", "pw");
        await client.SetAsync("list", Env, "db", "two", "pw");
        // This and the next two writes each differ from the listed scope in only the database,
        // environment or application, so the listing must leave them out.
        await client.SetAsync("list", Env, "other", "three", "pw");
        await client.SetAsync("list", VaultEnvironments.Production, "db", "four", "pw");
        await client.SetAsync("other", Env, "db", "five", "pw");

        var listed = await client.ListAsync("list", Env, "db");

        // Order() is used because the stub lists from a ConcurrentDictionary, whose order is not
        // defined.
        Assert.Equal(new[] { "one", "two" }, listed.Select(c => c.Login).Order());
        Assert.All(listed, c => Assert.InRange(c.UpdatedUtc, before, DateTime.UtcNow));
    }

    [Fact]
    public async Task Delete_ReturnsTrueThenFalse()
    {
        var client = Client();
        await client.SetAsync("delete", Env, "db", "user", "pw");
        Assert.True(await client.DeleteAsync("delete", Env, "db", "user"));
        // The stub answers NotFound once the key is gone, which the client reports as false.
        Assert.False(await client.DeleteAsync("delete", Env, "db", "user"));
    }

    [Fact]
    public async Task CreateApiKey_ReturnsKeyTheServerAccepts()
    {
        var created = await Client().CreateApiKeyAsync("reader", "Reader", "keys", Env);
        // The new key, not the fixture key, authenticates here; an empty list means the stub
        // accepted it.
        Assert.Empty(await Client(created.Key).ListAsync("keys", Env, "db"));
    }

    [Fact]
    public async Task RevokeApiKey_RefusesTheKey_AndASecondRevokeReturnsFalse()
    {
        var created = await Client().CreateApiKeyAsync("temporary", "Reader", "keys", Env);
        Assert.True(await Client().RevokeApiKeyAsync(created.Id));

        // After revoking, the stub's header check answers 401 with its fixed text. The exception
        // carries both the status and that body text.
        var e = await Assert.ThrowsAsync<CredentialVaultException>(() => Client(created.Key).ListAsync("keys", Env, "db"));
        Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
        Assert.Contains("Missing, unknown or revoked API key.", e.Message);

        Assert.False(await Client().RevokeApiKeyAsync(created.Id));
    }

    /// <summary>
    /// Input is trimmed and matched without regard to case. Null or an unknown name gives false and
    /// an empty string.
    /// </summary>
    [Theory]
    [InlineData("dev", true, VaultEnvironments.Development)]
    [InlineData(" Development ", true, VaultEnvironments.Development)]
    [InlineData("PROD", true, VaultEnvironments.Production)]
    [InlineData("production", true, VaultEnvironments.Production)]
    [InlineData(null, false, "")]
    [InlineData("qa", false, "")]
    public void TryNormalize_AcceptsShortAndLongFormsOnly(string? input, bool recognized, string expected)
    {
        Assert.Equal(recognized, VaultEnvironments.TryNormalize(input, out var environment));
        Assert.Equal(expected, environment);
    }
}
