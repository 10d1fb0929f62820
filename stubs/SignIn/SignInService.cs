// Stand-in for the account provider's sign-in service: it turns the account name and secret that
// the user enters into the user id and the access and refresh tokens the desktop logs in with.
// The tokens are computed from what was entered; an empty field is refused.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SignIn
{
    public static class SignInService
    {
        public static bool SignIn(string account, string secret, out string userId, out string accessToken, out string refreshToken)
        {
            userId = "";
            accessToken = "";
            refreshToken = "";
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(secret))
            {
                return false;
            }
            userId = account.Trim().ToLowerInvariant();
            accessToken = Hash("access|" + userId + "|" + secret);
            refreshToken = Hash("refresh|" + userId + "|" + secret);
            return true;
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
