/*
 * Runs the shared picking and drawing command on solid edges, drawing each picked element's
 * solid-edge polylines as detail lines coloured RGB (0,204,102).
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands
{
	[Transaction(TransactionMode.Manual)]
	public sealed class DebugSolidLinesCommand : DebugElementGeometryLinesCommandBase
	{
		protected override DebugGeometryLineSource LineSource => DebugGeometryLineSource.Solid;

		protected override string DialogTitle => "Galvoto Debug Solid Lines";

		protected override string TransactionName => "Galvoto - Debug Solid Lines";

		protected override Color LineColor => new Color(0, 204, 102);
	}
}
