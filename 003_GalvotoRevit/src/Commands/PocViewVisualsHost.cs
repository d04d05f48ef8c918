using System.Diagnostics;
using System.Text.Json;
using Autodesk.Revit.DB;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Commands;

internal sealed record PocTimings(long CollectMs, long ReadMs, long PackMs, long TotalMs);

/// <summary>Paper-millimetre extent of the drawn segments; all zero when nothing was drawn.</summary>
internal sealed record PocBounds(double MinX, double MinY, double MaxX, double MaxY);

/// <summary>
/// Shared page writer of the view-visuals proofs of concept: packs one captured view into a
/// <see cref="PocViewVisualScene"/>, writes it with a small canvas viewer to
/// %APPDATA%\Galvoto\poc-view-visuals\view-visuals.html and opens it in the browser.
/// </summary>
internal static class PocViewVisualsHost
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Galvoto", "poc-view-visuals");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The active crop region's loops on paper, each point an [x, y] pair; empty when the view is not cropped.</summary>
    public static IReadOnlyList<IReadOnlyList<double[]>> ReadCropLoops(View view, ViewVisualsFrame frame)
    {
        if (!view.CropBoxActive || view.CropBox is not { } crop)
        {
            return [];
        }

        var corners = new[]
        {
            new XYZ(crop.Min.X, crop.Min.Y, crop.Min.Z),
            new XYZ(crop.Max.X, crop.Min.Y, crop.Min.Z),
            new XYZ(crop.Max.X, crop.Max.Y, crop.Min.Z),
            new XYZ(crop.Min.X, crop.Max.Y, crop.Min.Z),
        };
        IReadOnlyList<double[]> loop = corners
            .Select(corner => frame.ToPaper(crop.Transform.OfPoint(corner)))
            .Select(paper => new[] { paper.X, paper.Y })
            .ToList();
        return [loop];
    }

    /// <summary>Writes the page and opens it; returns the page path, which the commands log.</summary>
    public static string WriteAndOpen(
        string method,
        string cacheStatus,
        Document doc,
        View view,
        long collectMs,
        long readMs,
        long packMs,
        int totalElements,
        int drawnElements,
        int skippedElements,
        ViewVisualSegmentBuffer segments,
        IReadOnlyList<ViewVisualText> texts,
        IReadOnlyList<IReadOnlyList<double[]>> cropLoops,
        Stopwatch total,
        PocElementTable? elementTable = null,
        PocPaperAnchor? paperAnchor = null)
    {
        string segmentsB64 = segments.ToBase64();
        var scene = new PocViewVisualScene(
            method,
            cacheStatus,
            doc.Title,
            view.Name,
            view.Id.GetIdValue(),
            view.Scale,
            new PocTimings(collectMs, readMs, packMs, total.ElapsedMilliseconds),
            new PocStats(totalElements, drawnElements, segments.SegmentCount, texts.Count, skippedElements, segmentsB64.Length / 1024),
            segments.HasBounds
                ? new PocBounds(segments.MinX, segments.MinY, segments.MaxX, segments.MaxY)
                : new PocBounds(0, 0, 0, 0),
            cropLoops,
            segmentsB64,
            texts,
            elementTable,
            paperAnchor);

        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, "view-visuals.html");
        File.WriteAllText(path, PageHead + JsonSerializer.Serialize(scene, Json).Replace("</", "<\\/") + PageTail);
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Galvoto.Compute.Logging.Logger.Warn($"PocViewVisualsHost: could not open {path}: {ex.Message}");
        }

        return path;
    }

    private const string PageHead = """
        <!doctype html><html lang="en"><meta charset="utf-8"><title>Galvoto view visuals</title>
        <style>body{margin:0;font:12px sans-serif}#info{position:fixed;top:4px;left:4px;background:#fffc;padding:4px}canvas{display:block}</style>
        <div id="info"></div><canvas id="c"></canvas><script>const scene=
        """;

    private const string PageTail = """
        ;
        const c=document.getElementById('c'),g=c.getContext('2d');c.width=innerWidth;c.height=innerHeight;
        const b=scene.bounds,w=Math.max(b.maxX-b.minX,1),h=Math.max(b.maxY-b.minY,1),k=Math.min(c.width/w,c.height/h)*0.95;
        const X=x=>(x-b.minX)*k+10,Y=y=>c.height-((y-b.minY)*k+10);
        const raw=Uint8Array.from(atob(scene.segmentsB64||''),ch=>ch.charCodeAt(0)),dv=new DataView(raw.buffer);
        for(let o=0;o+24<=raw.length;o+=24){g.strokeStyle=`rgba(${raw[o+16]},${raw[o+17]},${raw[o+18]},${raw[o+19]/255})`;
        g.lineWidth=Math.max(dv.getFloat32(o+20,true)*k,0.5);g.beginPath();g.moveTo(X(dv.getFloat32(o,true)),Y(dv.getFloat32(o+4,true)));
        g.lineTo(X(dv.getFloat32(o+8,true)),Y(dv.getFloat32(o+12,true)));g.stroke();}
        g.strokeStyle='#d33';for(const loop of scene.cropLoops){g.beginPath();loop.forEach((p,i)=>i?g.lineTo(X(p[0]),Y(p[1])):g.moveTo(X(p[0]),Y(p[1])));g.closePath();g.stroke();}
        for(const t of scene.texts){g.save();g.translate(X(t.x),Y(t.y));g.rotate(-t.angleRad);g.fillStyle=t.color;g.font=`${Math.max(t.heightMm*k,6)}px sans-serif`;g.fillText(t.text,0,0);g.restore();}
        document.getElementById('info').textContent=`${scene.method} | ${scene.documentTitle} / ${scene.viewName} 1:${scene.viewScale} | ${scene.cacheStatus} | total ${scene.timings.totalMs} ms | ${scene.stats.segments} segments, ${scene.stats.texts} texts`;
        </script></html>
        """;
}
