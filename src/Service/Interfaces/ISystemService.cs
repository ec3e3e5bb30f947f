using System;
using System.Threading.Tasks;

namespace Shared.Service.Interfaces {
	/// <summary>
	/// A client that runs as an operating-system service.
	/// </summary>
	public interface ISystemService : IAsyncDisposable {
		Task StartService(bool blocking = false);
	}
}
