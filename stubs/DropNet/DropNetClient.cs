// Stand-in for the DropNet Dropbox client (DropNet.DropNetClient, DropNet.Authenticators): only the sign-in
// members the desktop client's DropboxLogin window calls. Dropbox's sign-in service can't be had, so the
// OAuth2 token flow answers at once with the redirect URI carrying what Dropbox would append after the user
// signs in: #access_token (derived from the app key and state), token_type=bearer, uid (derived from the app
// key) and the state. The code flow's URL and the OAuth1 authorize URL are built from the app key, the
// redirect and the state; the OAuth1 request token, which the real client fetches from Dropbox's API, is
// derived from the app key and secret.
using System;
using System.Security.Cryptography;
using System.Text;

namespace DropNet.Authenticators
{
	public enum OAuth2AuthorizationFlow
	{
		Code,
		Token
	}
}

namespace DropNet
{
	using DropNet.Authenticators;

	public class DropNetClient
	{
		private const string AuthorizeUrl = "https://www.dropbox.com/1/oauth2/authorize";
		private const string OAuth1AuthorizeUrl = "https://www.dropbox.com/1/oauth/authorize";

		public enum AuthenticationMethod
		{
			OAuth1,
			OAuth2
		}

		private readonly string m_apiKey;
		private readonly string m_appSecret;
		private readonly AuthenticationMethod m_method;

		public DropNetClient(string apiKey, string appSecret, AuthenticationMethod authenticationMethod)
		{
			m_apiKey = apiKey;
			m_appSecret = appSecret;
			m_method = authenticationMethod;
		}

		/// <summary>OAuth2: the page the user signs in on; Dropbox then redirects to redirectUri.</summary>
		public string BuildAuthorizeUrl(OAuth2AuthorizationFlow oAuth2AuthorizationFlow, string redirectUri, string state = null)
		{
			if (m_method != AuthenticationMethod.OAuth2) throw new InvalidOperationException("This client signs in with OAuth1.");
			if (oAuth2AuthorizationFlow == OAuth2AuthorizationFlow.Token)
			{
				string fragment = "#access_token=" + Hash("token|" + m_apiKey + "|" + state)
					+ "&token_type=bearer&uid=" + Convert.ToUInt32(Hash("uid|" + m_apiKey).Substring(0, 7), 16);
				return redirectUri + fragment + (state != null ? "&state=" + Uri.EscapeDataString(state) : "");
			}
			string url = AuthorizeUrl
				+ "?response_type=code"
				+ "&client_id=" + Uri.EscapeDataString(m_apiKey)
				+ "&redirect_uri=" + Uri.EscapeDataString(redirectUri);
			if (state != null) url += "&state=" + Uri.EscapeDataString(state);
			return url;
		}

		/// <summary>OAuth1: gets a request token and builds the page that authorizes it, returning to callback.</summary>
		public string GetTokenAndBuildUrl(string callback = null)
		{
			string url = OAuth1AuthorizeUrl + "?oauth_token=" + Hash(m_apiKey + "&" + m_appSecret);
			if (callback != null) url += "&oauth_callback=" + Uri.EscapeDataString(callback);
			return url;
		}

		private static string Hash(string text)
		{
			using (var sha = SHA1.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}
	}
}
