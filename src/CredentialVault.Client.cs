/*
 * Wraps the vault's HTTP API for reading, listing, writing and deleting database credentials and
 * for creating and revoking API keys. Each method builds a path relative to the HttpClient's base
 * address, using a query string from Query or a JSON body, and sends the request. Any non-success
 * response goes through EnsureSuccessAsync, which throws CredentialVaultException. Get, Delete and
 * Revoke first map a 404 to null or false. The HttpClient comes from Create or from the DI
 * registration, and both give it the X-Api-Key header and a base address ending in a slash.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using System.Net.Http.Json;

namespace CredentialVault.Client;

public sealed record Credential(string Application, string Environment, string Database, string Login, string Password);

/// <summary>Métadonnées d'un credential, sans le mot de passe.</summary>
public sealed record CredentialInfo(
    string Application,
    string Environment,
    string Database,
    string Login,
    DateTime UpdatedUtc);

public sealed record SetCredentialRequest(
    string Application,
    string Environment,
    string Database,
    string Login,
    string Password);

public sealed record CreateApiKeyRequest(string Name, string Role, string Application, string Environment);

/// <summary>
/// La clé en clair (<c>Key</c>) n'est renvoyée qu'ici.
/// </summary>
public sealed record CreateApiKeyResponse(int Id, string Name, string Role, string Application, string Environment, string Key);

/// <summary>
/// Client HTTP vers CredentialVault. Authentifié par clé d'API (<c>X-Api-Key</c>), par design obligatoire :
/// aucun mode sans clé n'est exposé.
/// </summary>
public sealed class CredentialVaultClient : ICredentialVaultClient
{
    /// <summary>
    /// The class uses this HttpClient but never disposes it. Its base address and key header must
    /// already be set.
    /// </summary>
    private readonly HttpClient _http;

    public CredentialVaultClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Construit le client directement, hors injection de dépendances.</summary>
    public static CredentialVaultClient Create(string baseUrl, string apiKey) =>
        new(new HttpClient
        {
            BaseAddress = new Uri(EnsureTrailingSlash(baseUrl)),
            DefaultRequestHeaders = { { "X-Api-Key", apiKey } }
        });

    internal static string EnsureTrailingSlash(string url) => url.EndsWith('/') ? url : url + "/";

    private static string Query(string application, string environment, string database, string? login = null)
    {
        // Each value is escaped, so an application named "a&b" is sent as "a%26b" and cannot split
        // into an extra parameter.
        var query = $"application={Uri.EscapeDataString(application)}&environment={Uri.EscapeDataString(environment)}&database={Uri.EscapeDataString(database)}";
        // ListAsync passes no login, so the parameter is left out rather than sent empty.
        return login is null ? query : query + "&login=" + Uri.EscapeDataString(login);
    }

    /// <summary>Résout le credential exact ; renvoie null si le vault ne le connaît pas.</summary>
    public async Task<Credential?> GetAsync(string application, string environment, string database, string login, CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync($"api/credentials?{Query(application, environment, database, login)}", ct).ConfigureAwait(false);
        // The 404 check comes before EnsureSuccessAsync, so an unknown credential returns null
        // instead of throwing. Any other error status still throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<Credential>(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CredentialInfo>> ListAsync(string application, string environment, string database, CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync($"api/credentials/logins?{Query(application, environment, database)}", ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        // A JSON body of "null" deserializes to null, and this turns it into an empty list.
        return await resp.Content.ReadFromJsonAsync<List<CredentialInfo>>(ct).ConfigureAwait(false) ?? [];
    }

    public async Task SetAsync(string application, string environment, string database, string login, string password, CancellationToken ct = default)
    {
        using var resp = await _http.PutAsJsonAsync("api/credentials", new SetCredentialRequest(application, environment, database, login, password), ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string application, string environment, string database, string login, CancellationToken ct = default)
    {
        using var resp = await _http.DeleteAsync($"api/credentials?{Query(application, environment, database, login)}", ct).ConfigureAwait(false);
        // A missing credential gives false. True means the vault confirmed the deletion with a
        // success status.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Crée une clé d'API.</summary>
    public async Task<CreateApiKeyResponse> CreateApiKeyAsync(string name, string role, string application, string environment, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync("api/keys", new CreateApiKeyRequest(name, role, application, environment), ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return (await resp.Content.ReadFromJsonAsync<CreateApiKeyResponse>(ct).ConfigureAwait(false))!;
    }

    public async Task<bool> RevokeApiKeyAsync(int id, CancellationToken ct = default)
    {
        using var resp = await _http.DeleteAsync($"api/keys/{id}", ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The response body is included in the message, so a 403 reads "CredentialVault a répondu 403
    /// Forbidden." followed by the server's text.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new CredentialVaultException(resp.StatusCode, $"CredentialVault a répondu {(int)resp.StatusCode} {resp.ReasonPhrase}. {body}");
    }
}

public sealed class CredentialVaultException(System.Net.HttpStatusCode statusCode, string message) : Exception(message)
{
    /// <summary>
    /// Callers can branch on this status, for example 401 versus 409, without parsing the message.
    /// </summary>
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
}
