// Namespaces that files import and that hold nothing of their own (JalteRo.Application is not
// one of them: it would hide AutoCAD's Application).
namespace JalteRo.Diagnostics { }
namespace JalteRo.UI { }
namespace JalteRo.Core.QuantityTakeoff { }
namespace JalteRo.Core.Profile { }
namespace JalteRo.Core.Cable { }
namespace JalteRo.Core.Infra { }
