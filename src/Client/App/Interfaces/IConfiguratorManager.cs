/*
 * Contract for storing, reading and removing the controller URL, credentials, CA and
 * authentication certificates, and admin-controlled profiles.
 */
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces {
	public interface IConfiguratorManager {
		void ReloadConfiguration();
		System.Uri ControllerUrl { get; set; }
		string PreferredAuthenticationCertificateName { get; set; }
		void RemoveControllerUrl();
		void RemoveProfilesControlledByAdminCollectives();
		void RemoveCredentials();
		void RemoveCaCert(string hostname);
		void RemoveAuthenticationCertificateName();
		void StoreCredentials(Credentials credentials);
		string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);
		Credentials GetCredentials();
		SecureCertificate GetAuthenticationCert();
		/// <summary>
		/// By default, setting this does nothing unless an implementation overrides it.
		/// </summary>
		bool UseLocalComputerCertificateStore { set { } }
		/// <summary>
		/// By default, each call returns a new empty list.
		/// </summary>
		List<SecureCertificate> GetLocalComputerCertificates() => new List<SecureCertificate>();
	}
}
