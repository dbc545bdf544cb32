/*
 * Declares the contract for an asynchronous client that gets, lists, sets and deletes credentials
 * addressed by application, environment, database and login, and that creates and revokes API
 * keys.
 */
namespace CredentialVault.Client;

public interface ICredentialVaultClient
{
    /// <summary>
    /// The nullable result type lets an implementation report a missing credential as null.
    /// </summary>
    Task<Credential?> GetAsync(string application, string environment, string database, string login, CancellationToken ct = default);
    Task<IReadOnlyList<CredentialInfo>> ListAsync(string application, string environment, string database, CancellationToken ct = default);
    Task SetAsync(string application, string environment, string database, string login, string password, CancellationToken ct = default);
    Task<bool> DeleteAsync(string application, string environment, string database, string login, CancellationToken ct = default);

    Task<CreateApiKeyResponse> CreateApiKeyAsync(string name, string role, string application, string environment, CancellationToken ct = default);
    /// <summary>
    /// Revocation takes the integer id rather than the key name.
    /// </summary>
    Task<bool> RevokeApiKeyAsync(int id, CancellationToken ct = default);
}
