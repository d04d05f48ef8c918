/*
 * Runs the shared picking and drawing command on symbolic geometry, drawing each picked element's
 * symbolic polylines in the active view as detail lines coloured RGB (255,153,0).
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands
{
	[Transaction(TransactionMode.Manual)]
	public sealed class DebugSymbolLinesCommand : DebugElementGeometryLinesCommandBase
	{
		protected override DebugGeometryLineSource LineSource => DebugGeometryLineSource.Symbol;

		protected override string DialogTitle => "Galvoto Debug Symbol Lines";

		protected override string TransactionName => "Galvoto - Debug Symbol Lines";

		protected override Color LineColor => new Color(byte.MaxValue, 153, 0);
	}
}
