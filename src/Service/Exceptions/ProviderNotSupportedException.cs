using System;

namespace Shared.Service.Exceptions {
	/// <summary>
	/// The identity provider cannot be answered from the configuration.
	/// </summary>
	public class ProviderNotSupportedException : Exception {
		public ProviderNotSupportedException(string message) : base(message) {
		}
	}

	/// <summary>
	/// On-boarding cannot be completed from the configuration.
	/// </summary>
	public class OnboardingProviderNotSupportedException : ProviderNotSupportedException {
		public OnboardingProviderNotSupportedException(string message) : base(message) {
		}
	}
}
