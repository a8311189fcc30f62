// Stand-in for AutoCAD's API (Autodesk.AutoCAD.ApplicationServices.TransactionManager): a document's transaction manager.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>The document's transactions (its database's), and the screen update. There is no screen here.</summary>
public class TransactionManager : DatabaseServices.TransactionManager
{
    public TransactionManager(Database database) : base(database) { }

    public void FlushGraphics() { }
}
