/*
 * Lists where OTDR data comes from: SOR, PDF or Excel, or none.
 */
namespace JalteRo.Tools;

public partial class AnnotateCommands
{
    private enum OtdrSource
    {
        Sor,
        Pdf,
        Excel,
        None,
    }
}
