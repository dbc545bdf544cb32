// Example: the library used as a caller would, against the vault (or the stand-in from stubs/).
// Arguments: base URL, API key, environment name, e.g. http://127.0.0.1:5080 <key> dev
using CredentialVault.Client;
using Microsoft.Extensions.DependencyInjection;

// TryNormalize turns the short or long form into the canonical name that every later call uses.
// For example, "dev" and " Development " both become VaultEnvironments.Development, as the tests
// check.
if (!VaultEnvironments.TryNormalize(args[2], out var environment))
{
    Console.Error.WriteLine($"Unknown environment '{args[2]}': use dev, development, prod or production.");
    return 1;
}

// AddCredentialVaultClient throws ArgumentException at registration when the URL or key is empty
// or blank. That happens before the try, so the catch below does not handle it.
using var provider = new ServiceCollection()
    .AddCredentialVaultClient(o => { o.BaseUrl = args[0]; o.ApiKey = args[1]; })
    .BuildServiceProvider();
var vault = provider.GetRequiredService<ICredentialVaultClient>();
const string application = "Billing", database = "BillingDb";

try
{
    // Setting a login that already exists replaces its password, so running the example again
    // overwrites the same two logins.
    await vault.SetAsync(application, environment, database, "app_user", "app-password");
    await vault.SetAsync(application, environment, database, "report_user", "report-password");
    Console.WriteLine($"Get app_user: {await vault.GetAsync(application, environment, database, "app_user")}");
    foreach (var info in await vault.ListAsync(application, environment, database))
        Console.WriteLine($"Listed {info.Login}, updated {info.UpdatedUtc:u}");
    // DeleteAsync gives true when the login was removed and false when it was already gone.
    Console.WriteLine($"Delete report_user: {await vault.DeleteAsync(application, environment, database, "report_user")}");
    // GetAsync gives null for an unknown credential instead of throwing, so after the delete this
    // takes the null branch.
    var again = await vault.GetAsync(application, environment, database, "report_user");
    Console.WriteLine($"Get report_user again: {(again is null ? "unknown (null)" : again)}");

    // The key is scoped to the same application and environment, and its Id is what
    // RevokeApiKeyAsync needs to remove it again.
    var key = await vault.CreateApiKeyAsync("example-reader", "Reader", application, environment);
    Console.WriteLine($"Created API key {key.Id} with role {key.Role}");
    Console.WriteLine($"Revoke API key {key.Id}: {await vault.RevokeApiKeyAsync(key.Id)}");
    return 0;
}
catch (CredentialVaultException e)
{
    // StatusCode is an HttpStatusCode cast to its number, for example 401 when the API key is
    // missing or revoked.
    Console.Error.WriteLine($"CredentialVault error {(int)e.StatusCode}: {e.Message}");
    return 1;
}
