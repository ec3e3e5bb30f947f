using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces {
	public interface ISecureStorage {
		void StoreCredentials(Credentials credentials, string profileId);
		Credentials FetchCredentials(string profileId);
		void RemoveCredentials(string profileId);

		string FetchOidcRefreshToken(string id);
		void StoreOidcRefreshToken(string id, string data);
		void RemoveOidcRefreshToken(string id);

		void StoreOnBoardingCookie(string key, string value);
		string FetchOnBoardingCookie(string key);

		void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
		/// <summary>
		/// With useSystemStore set, the lookup may also use the system certificate store.
		/// </summary>
		string FetchCaCertificate(string hostname, bool useSystemStore);

		void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
		string FetchNextCaCertificate(string hostname);
		/// <summary>
		/// Moves the pending CA certificate for a host from one onboarding prefix to another.
		/// </summary>
		void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

		void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
		string FetchClientCertificate(string distinguishedName);
		void RemoveClientCertificate(string distinguishedName);
		/// <summary>
		/// The user's certificates for certificate sign-in, from the platform store or a smart card.
		/// </summary>
		List<SecureCertificate> FetchAuthenticationCertificates();

		List<string> FetchProfileIds();
		void StoreProfile(string id, string data);
		string LoadProfile(string id);
		void RemoveProfile(string id);

		// Profile config is a format to inject a config for a collective into the profile list
		void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
		/// <summary>
		/// Each stored configuration is returned once; after this call it is no longer kept.
		/// </summary>
		IEnumerable<(string profileId, string config)> GetAndDeleteProfileConfigurations();

		/// <summary>
		/// True only when credentials exist for the profile and are not empty.
		/// </summary>
		bool HasCredentials(string profileId) {
			var credentials = FetchCredentials(profileId);
			return credentials != null && !credentials.IsNullOrEmpty();
		}

		/// <summary>
		/// True only for desktop clients and service clients that honestly display a
		/// pop-up dialogue on a pinned-certificate mismatch. Headless service clients
		/// leave this at the default <see langword="false"/> so the unattended HA
		/// fail-closed flow in SslStream.ConnectAsClient is preserved.
		/// </summary>
		bool HasCertificatePinDialogue => false;

		// Work around for Web client which does not support local storage.
		void SaveFromBlob(string blob) {}
		event Action OnReload;
		void Wipe();
	}
}
