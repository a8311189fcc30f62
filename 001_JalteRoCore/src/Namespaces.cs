// Namespaces that files import before they hold any type.
namespace JalteRo.Core.Internal { }
namespace JalteRo.Core.Semantics { }
namespace JalteRo.Core.Xlsx { }
