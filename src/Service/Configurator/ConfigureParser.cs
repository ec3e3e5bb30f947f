using System;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Service.Configurator {
	/// <summary>
	/// Parses the configure commands of the headless service, one command a line, and applies them
	/// through the configurator manager and the setup. Each line is answered with "ok" or with
	/// "error: ..."; a line that is answered with an error has changed nothing.
	/// <code>
	/// controller-url LINK              the profile link of the controller
	/// credentials USERNAME PASSWORD    the password is the rest of the line
	/// certificate FILE [PASSWORD]      a PKCS#12 file for certificate sign-in (its name becomes
	///                                  the preferred one when none is set)
	/// certificate-name NAME            the preferred authentication certificate
	/// local-computer-store on|off      also offer the local computer's certificates
	/// remove controller-url|credentials|certificate|certificate-name|admin-collectives
	/// remove ca-cert HOSTNAME
	/// reload                           read the configuration again
	/// </code>
	/// </summary>
	public class ConfigureParser {
		public const string Ok = "ok";
		private readonly IConfiguratorManager _configuratorManager;
		private readonly Setup _setup;

		public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup) {
			_configuratorManager = configuratorManager;
			_setup = setup;
		}

		/// <summary>
		/// Applies one command line and returns its answer.
		/// </summary>
		public string Execute(string line) {
			var (command, rest) = Split(line);
			try {
				switch (command) {
					case "controller-url":
						SetControllerUrl(Required(rest, "a profile link"));
						break;
					case "credentials":
						var (username, password) = Split(rest);
						_configuratorManager.StoreCredentials(new Credentials(Required(username, "a username"), Required(password, "a password")));
						break;
					case "certificate":
						var (file, certificatePassword) = Split(rest);
						var name = _configuratorManager.StoreAuthenticationCert(Required(file, "a certificate file"), certificatePassword);
						if (string.IsNullOrEmpty(_configuratorManager.PreferredAuthenticationCertificateName)) {
							_configuratorManager.PreferredAuthenticationCertificateName = name;
						}
						break;
					case "certificate-name":
						_configuratorManager.PreferredAuthenticationCertificateName = Required(rest, "a certificate name");
						break;
					case "local-computer-store":
						_configuratorManager.UseLocalComputerCertificateStore = Required(rest, "on or off") switch {
							"on" => true,
							"off" => false,
							_ => throw new ArgumentException("local-computer-store takes on or off")
						};
						break;
					case "remove":
						Remove(Split(rest));
						break;
					case "reload":
						_configuratorManager.ReloadConfiguration();
						break;
					default:
						return $"error: unknown command '{command}'";
				}
			} catch (Exception e) when (e is ArgumentException or UrlException or FormatException or System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) {
				return "error: " + (e is UrlException urlException ? $"{e.Message} {urlException.UserFriendlyError}" : e.Message);
			}

			Log.Info($"Configurator command '{command}' applied.");
			return Ok;
		}

		private void Remove((string what, string rest) removal) {
			switch (removal.what) {
				case "controller-url":
					RemoveProfilesOf(_configuratorManager.ControllerUrl);
					_configuratorManager.RemoveControllerUrl();
					break;
				case "credentials":
					_configuratorManager.RemoveCredentials();
					break;
				case "certificate":
					_configuratorManager.RemoveAuthenticationCertificateName();
					break;
				case "certificate-name":
					_configuratorManager.PreferredAuthenticationCertificateName = null;
					break;
				case "admin-collectives":
					_configuratorManager.RemoveProfilesControlledByAdminCollectives();
					break;
				case "ca-cert":
					_configuratorManager.RemoveCaCert(Required(removal.rest, "a hostname"));
					break;
				default:
					throw new ArgumentException($"remove takes controller-url, credentials, certificate, certificate-name, admin-collectives or ca-cert, not '{removal.what}'");
			}
		}

		/// <summary>
		/// The link is checked before anything changes. The profiles and CA certificate of the
		/// controller of another link are removed; the service creates the profile of the new link.
		/// </summary>
		private void SetControllerUrl(string link) {
			UrlFormatter.ValidateControllerUrl(link, null, out _);
			var authority = UrlFormatter.NormalizedControllerUrl(link, out var config);
			var url = new Uri(authority, config);
			var previous = _configuratorManager.ControllerUrl;
			if (previous != null && previous != url) {
				RemoveProfilesOf(previous);
			}

			_configuratorManager.ControllerUrl = url;
		}

		private void RemoveProfilesOf(Uri controllerUrl) {
			if (controllerUrl == null) {
				return;
			}

			var authority = UrlFormatter.NormalizedControllerUrl(controllerUrl.ToString());
			foreach (var profile in _setup.FetchAllProfiles().Where(profile => profile.ControllerUrl.Url == authority)) {
				_setup.RemoveProfile(profile);
			}

			_configuratorManager.RemoveCaCert(controllerUrl.Host);
		}

		private static string Required(string value, string what) {
			return string.IsNullOrEmpty(value) ? throw new ArgumentException($"missing argument: {what}") : value;
		}

		/// <summary>
		/// The first word and the rest of the line, both trimmed.
		/// </summary>
		private static (string first, string rest) Split(string text) {
			text = text?.Trim() ?? string.Empty;
			var space = text.IndexOfAny(new[] { ' ', '\t' });
			return space < 0 ? (text, string.Empty) : (text[..space], text[(space + 1)..].Trim());
		}
	}
}
