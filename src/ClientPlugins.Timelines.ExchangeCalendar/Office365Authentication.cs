/*
 * Acquires Microsoft Graph access tokens through MSAL, silently when the stored token cache allows
 * it and interactively otherwise. The serializedTokenCache field carries cache bytes between the
 * shared Office365Credentials and MSAL. It is filled from the credentials, loaded by
 * CacheBeforeAccess, refreshed by CacheAfterAccess when MSAL changes the cache, and saved back
 * with each new token.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private const string SerializedTokenCacheFormat = "MsalV3";
        private readonly Office365Credentials globalCredentials;

        private byte[] serializedTokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        /// <summary>
        /// Only an after-access handler is registered here, so whatever the interactive sign-in
        /// writes to the cache lands in serializedTokenCache before it is saved with the result.
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            publicClientApplication.UserTokenCache.SetAfterAccess(CacheAfterAccess);

            var authenticationResult = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            this.globalCredentials.SetGlobalCredentials(authenticationResult, this.serializedTokenCache, SerializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // This must run before either path so that CacheBeforeAccess has the persisted
                // bytes to load.
                this.serializedTokenCache = this.globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();

                // This is registered before GetAccountsAsync so that the account list comes from
                // the stored cache rather than an empty one.
                publicClientApplication.UserTokenCache.SetBeforeAccess(CacheBeforeAccess);

                var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                // This is registered only now, so cache changes made by the silent token request
                // are captured into serializedTokenCache.
                publicClientApplication.UserTokenCache.SetAfterAccess(CacheAfterAccess);

                // Uses the first cached account; when MSAL cannot return a token without user
                // interaction it throws MsalUiRequiredException, which falls back to the
                // interactive sign-in below.
                var authenticationResult = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();
                this.globalCredentials.SetGlobalCredentials(authenticationResult, this.serializedTokenCache, SerializedTokenCacheFormat);
            }
            catch (MsalUiRequiredException)
            {
                await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any other failure is only logged, and the credentials keep their previous
                // values.
                ApplicationLog.WriteError(e);
            }
        }

        private void CacheBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (this.serializedTokenCache != null)
            {
                try
                {
                    // Merges into the existing cache; if the bytes are not MsalV3, the older ADAL
                    // v3 format is tried next, and if that also fails the cache stays unloaded.
                    args.TokenCache.DeserializeMsalV3(this.serializedTokenCache, shouldClearExistingCache: false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(this.serializedTokenCache);
                    }
                    catch (Exception e1)
                    {
                        ApplicationLog.WriteError(e1);
                    }
                }
            }
        }

        private void CacheAfterAccess(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                this.serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
