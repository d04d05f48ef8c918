// Stand-in for Revit's API: the Revit stand-in's UI assembly and program use the document hooks.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitAPIUI")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Revit")]
