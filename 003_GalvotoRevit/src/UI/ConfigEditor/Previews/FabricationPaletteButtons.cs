using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>The artwork a fabrication service displays for a part's type, or null when Fabrication has none for
/// it. The image comes from the palette button whose conditions name the type, not from any button in the
/// palette. Buttons are searched per SERVICE, and what the search learns is kept.</summary>
internal sealed class FabricationPaletteButtons(Document document)
{
    private readonly Dictionary<int, ServiceWalk> _byService = new();

    /// <summary>The image of the button that lists this exact type, or null when Fabrication has none: no
    /// configuration, no service, or no palette button naming the type.</summary>
    public System.Drawing.Bitmap ImageFor(FabricationPart part)
    {
        var serviceId = part.ServiceId;
        var typeId = part.GetTypeId().GetIdValue();
        // The walk outlives this call, so a later part of the same service resumes where the last
        // search stopped instead of rescanning.
        if (!_byService.TryGetValue(serviceId, out var walk)) _byService[serviceId] = walk = new ServiceWalk(serviceId);

        using var service = FabricationConfiguration.GetFabricationConfiguration(document)?.GetService(serviceId);
        if (service == null || walk.Find(document, service, typeId) is not { } found) return null;

        using var paletteButton = service.GetButton(found.Palette, found.Button);
        return paletteButton is { } resolved && resolved.IsValid() ? resolved.GetImage() : null;
    }

    /// <summary>Finds the button in this service -- palette by palette -- that names a type. The buttons are
    /// walked once, resuming where the last search stopped, and every type a button names is KEPT.</summary>
    private sealed class ServiceWalk(int serviceId)
    {
        private readonly Dictionary<long, (int Palette, int Button)> _found = new();
        private int _palette;
        private int _button;
        private bool _done;

        public (int Palette, int Button)? Find(Document document, FabricationService service, long typeId)
        {
            // A type already indexed is answered without touching the palettes again.
            if (_found.TryGetValue(typeId, out var known)) return known;
            try
            {
                while (!_done)
                {
                    // Once every palette has been walked, _done stays set, and a type never
                    // indexed returns null at once.
                    if (_palette >= service.PaletteCount) { _done = true; break; }

                    if (_button >= service.GetButtonCount(_palette))
                    {
                        _palette++;
                        _button = 0;
                        continue;
                    }

                    // The cursor moves past this button before it is indexed, so neither a
                    // returned match nor an exception makes a later search read it again.
                    var at = (_palette, _button++);
                    // A button that adds no new type cannot hold the requested one, because that
                    // type would already have been answered from the cache.
                    if (Index(document, service, at) && _found.TryGetValue(typeId, out var found)) return found;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // A read failure ends this service's walk for good, while types indexed before it
                // are still served.
                _done = true;
                Compute.Logging.Logger.Warn($"[ConfigEditor.Previews] could not read the palette buttons of fabrication service {serviceId}: {ex.Message}");
            }

            return null;
        }

        /// <summary>Records this button for every type its conditions name that no earlier button claimed.
        /// Yields false when the button adds no new type, and the walk moves on.</summary>
        private bool Index(Document document, FabricationService service, (int Palette, int Button) at)
        {
            using var button = service.GetButton(at.Palette, at.Button);
            if (button == null || !button.IsValid()) return false;
            var any = false;
            for (var condition = 0; condition < button.ConditionCount; condition++)
            {
                if (FabricationPartType.Lookup(document, button, condition) is not { } type || type == ElementId.InvalidElementId) continue;
                var id = type.GetIdValue();
                // The first button that names a type keeps it, and later buttons never replace it.
                if (_found.ContainsKey(id)) continue;
                _found[id] = at;
                any = true;
            }

            return any;
        }
    }
}
