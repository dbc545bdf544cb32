/*
 * Registers the vault client as a typed HttpClient. The configure callback runs once, at
 * registration. Its result is checked and then captured, so every client instance gets the same
 * base URL, timeout and X-Api-Key header.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CredentialVault.Client;

public sealed class CredentialVaultOptions
{
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
}

public static class ServiceCollectionExtensions
{
    /// <summary>Enregistre <see cref="ICredentialVaultClient"/> comme client HTTP typé. La clé d'API est obligatoire.</summary>
    public static IServiceCollection AddCredentialVaultClient(this IServiceCollection services, Action<CredentialVaultOptions> configure)
    {
        var options = new CredentialVaultOptions();
        configure(options);
        // These checks run at registration, so a missing or whitespace-only value fails at startup
        // rather than on the first request.
        if (string.IsNullOrWhiteSpace(options.BaseUrl))
            throw new ArgumentException("BaseUrl est requis.", nameof(configure));
        if (string.IsNullOrWhiteSpace(options.ApiKey))
            throw new ArgumentException("ApiKey est requis.", nameof(configure));

        services.AddHttpClient<ICredentialVaultClient, CredentialVaultClient>(http =>
        {
            // The trailing slash keeps relative request paths under the base path.
            http.BaseAddress = new Uri(CredentialVaultClient.EnsureTrailingSlash(options.BaseUrl));
            http.Timeout = options.Timeout;
            http.DefaultRequestHeaders.Add("X-Api-Key", options.ApiKey);
        });
        return services;
    }
}
