using System.Linq;
using System.Threading.Tasks;
using Melvavan.Api;
using Microsoft.Identity.Client;

namespace Melvavan.App
{
    /// <summary>
    /// Connexion Microsoft Entra par le navigateur du système ; rend le jeton d'identité à présenter
    /// au serveur Télébureau. Les exceptions de MSAL parviennent à l'appelant.
    /// </summary>
    internal static class EntraSignIn
    {
        private static readonly string[] Scopes = { "openid", "profile" };

        // Kept between calls so that the account signed in once is refreshed silently.
        private static IPublicClientApplication _client;
        private static EntraConfiguration _configuration;

        /// <summary>Un jeton neuf à chaque appel : chaque essai de code en demande un.</summary>
        internal static async Task<string> IdTokenAsync(EntraConfiguration configuration)
        {
            if (_client is null || _configuration != configuration)
            {
                _client = PublicClientApplicationBuilder.Create(configuration.ClientId)
                    .WithTenantId(configuration.Tenant)
                    .WithRedirectUri("http://localhost")
                    .Build();
                _configuration = configuration;
            }

            IAccount account = (await _client.GetAccountsAsync()).FirstOrDefault();
            if (account is not null)
            {
                try
                {
                    return (await _client.AcquireTokenSilent(Scopes, account).WithForceRefresh(true).ExecuteAsync()).IdToken;
                }
                catch (MsalUiRequiredException)
                {
                    // La session Microsoft a expiré : on repasse par le navigateur.
                }
            }

            AuthenticationResult result = await _client.AcquireTokenInteractive(Scopes)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync();
            return result.IdToken;
        }
    }
}
