// Namespaces that files name in a using line and that hold nothing of their own.
namespace Shared.Extentions { }
namespace Shared.Utilities { }
namespace Shared.Exceptions { }
namespace Shared.Base.Contracts { }
