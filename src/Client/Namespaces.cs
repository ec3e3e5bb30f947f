// Namespaces that files name in a using line and that hold nothing of their own.
namespace Shared.Client.Tokens.Types { }
namespace Shared.Client.Logic.Tcp { }
namespace Shared.Client.Logic.Tcp.Interfaces { }
namespace Shared.Client.App.Configurator { }
namespace Shared.Client.App.ServerCertificate.Controller { }
namespace Shared.Client.Logic.Components.Foundation { }
namespace Shared.Client.Tokens.Contracts { }
