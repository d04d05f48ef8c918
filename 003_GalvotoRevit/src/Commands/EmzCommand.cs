using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class EmzCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => AutoTagCommandLauncher.Execute(commandData, AutoTagPipelineProfile.Emz, AutoTagRunSurface.Ribbon);
    }
}
