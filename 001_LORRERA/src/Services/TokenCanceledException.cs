/*
 * Creating this exception clears the stored token and marks the OAuth token invalid, before it is
 * even thrown.
 */
using System;
using System.Net.Http;

namespace LORRERA.Services
{
    class TokenCanceledException : Exception
    {
        public TokenCanceledException()
        {
            Settings.Token = string.Empty;
            Settings.OAuthToken = Settings.InvalidToken;
        }
    }
}
