namespace CredentialVault.Client;

/// <summary>Environnements normalisés : <c>"dev"</c> et <c>"Development"</c> désignent le même environnement.</summary>
public static class VaultEnvironments
{
    public const string Development = "Development";
    public const string Production = "Production";

    /// <summary>Accepte <c>dev</c>/<c>development</c>/<c>prod</c>/<c>production</c> (insensible à la casse), retourne false sinon.</summary>
    public static bool TryNormalize(string? input, out string environment)
    {
        // Null input yields null and falls through to default; surrounding spaces and case are
        // ignored, so " PROD " normalizes to Production.
        switch (input?.Trim().ToLowerInvariant())
        {
            case "dev" or "development":
                environment = Development;
                return true;
            case "prod" or "production":
                environment = Production;
                return true;
            default:
                // On failure the out value is an empty string, never null.
                environment = "";
                return false;
        }
    }
}
