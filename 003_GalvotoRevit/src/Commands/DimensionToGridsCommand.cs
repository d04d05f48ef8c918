/*
 * Runs the auto dimension command in Revit. It first passes authentication and licence gates, then
 * branches on the active view. A non-template section goes to a separate section runner. A floor
 * plan goes through capture, planning, value sizing, obstacle reading, layout and writing, then
 * records telemetry and opens a review panel. A single RunStage instance travels through every
 * phase. It holds the current stage name, the telemetry facts, a cancel recorder and whether
 * dimensions were kept, so the catch blocks in Execute can say where a failure happened and
 * whether the model already holds the work. Duct and penetration requests share one layout and one
 * write. Pipes are laid out afterwards around the duct footprints already held, and when both have
 * work they share one transaction group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Dimensioning;
using Galvoto.Revit.Dimensioning.Sections;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.AutoDimension;
using Galvoto.Revit.UI.Progress;
using Galvoto.Revit.UI.TaggingReview;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Auto Dimension: measures the ducts, pipes and penetrations drawn in the active floor plan, or the ducts and
/// equipment in a section, and places dimension strings to the grids and references near them.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DimensionToGridsCommand : IExternalCommand
{
    /// <summary>
    /// Title captions every dialog this command shows and prefixes the logged summary; TrailName
    /// opens the trail context at the start of Execute.
    /// </summary>
    const string Title = "Galvoto Auto Dimension";
    const string TrailName = "AutoDimension";
    /// <summary>
    /// Used only when duct or penetration requests and pipe work both exist, so that run undoes as
    /// one step; a single kind writes without a group.
    /// </summary>
    const string TransactionGroupName = "Galvoto: Auto Dimension";
    /// <summary>
    /// Plan selections count rigid and flexible ducts alike; these categories both filter the pick
    /// and split the picked elements into duct ids.
    /// </summary>
    static readonly BuiltInCategory[] DuctCategories = [BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves];

    /// <summary>
    /// Rigid and flexible pipes, used the same way as the duct categories to filter picks and
    /// collect pipe ids in a plan view.
    /// </summary>
    static readonly BuiltInCategory[] PipeCategories = [BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves];

    /// <summary>
    /// In a section, picked ducts are terminals and fittings, not the duct curves a plan picks.
    /// </summary>
    static readonly BuiltInCategory[] SectionDuctCategories = [BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctFitting];

    /// <summary>
    /// Categories a section pick accepts as equipment; they are joined with SectionDuctCategories
    /// when the section types are not exactly one kind.
    /// </summary>
    static readonly BuiltInCategory[] EquipmentCategories =
        [BuiltInCategory.OST_HVAC_Zone, BuiltInCategory.OST_Casework, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment];

    /// <summary>
    /// Null for the ribbon constructor. When set, Execute builds the dialog without showing it,
    /// forces the picked-elements scope, and uses these reference choices in place of the dialog's.
    /// </summary>
    readonly DimensionReferenceChoices? _unattended;

    /// <summary>Builds the Dynamo node: same method, gates and settings, but the dialog's reference
    /// choices are supplied instead of asked.</summary>
    internal DimensionToGridsCommand(DimensionReferenceChoices unattended) => _unattended = unattended;

    /// <summary>Builds the Ribbon command: the dialog asks for every choice.</summary>
    public DimensionToGridsCommand()
    {
    }

    /// <summary>
    /// Outcomes map to results in three ways. Revit's cancel exception returns Cancelled after
    /// logging the stage. The .NET cancellation does the same and also fires the stage's cancel
    /// telemetry. Any other exception is reported with the stage name and, unless dimensions were
    /// already kept, shown as a failure.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Created before the try so every catch can read how far the run got; its name starts as
        // "Command" until Run renames it.
        var stage = new RunStage();
        try
        {
            // Opens the trail context first, so each later checkpoint and failure is recorded
            // under this command.
            TrailCommandContext.BeginCommand(TrailName, commandData.Application);

            // Authentication is checked before the licence. A refusal at either gate cancels
            // before the document or view is read.
            var services = GalvotoApplication.EnsureServices();
            if (!services.GetRequiredService<AuthenticationGate>().EnsureAuthenticated(commandData.Application))
            {
                Trail.Checkpoint("AutoDimension.Auth", "cancel");
                return Result.Cancelled;
            }

            if (!services.GetRequiredService<LicenseGate>().EnsureLicensed("AutoDimension.Startup", true))
            {
                Trail.Fail("AutoDimension.License", "blocked");
                return Result.Cancelled;
            }

            // Reached only when both gates passed.
            Trail.Checkpoint("AutoDimension.Gates", "ok");

            var configService = services.GetRequiredService<IConfigService>();
            // Reloaded for each run; later phases read configService.Current for placement padding
            // and telemetry.
            configService.Reload();

            var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();
            // A using declaration, so the scope is disposed only when Execute returns. That keeps
            // it open through Run, whose capture steps take the context accessor.
            using var contextScope = services.GetRequiredService<IRevitContextScopeFactory>()
                .BeginScope(new RevitCommandContext(commandData.Application));

            var uiDocument = commandData.Application.ActiveUIDocument;
            // The section check comes first and sends any non-template section down its own path.
            // Of the rest, only a non-template floor plan continues; ceiling plans and other views
            // fall to the message below.
            if (uiDocument?.ActiveView is ViewSection sectionView && sectionView.ViewType == ViewType.Section && !sectionView.IsTemplate)
                return ExecuteSection(commandData, services, configService, uiDocument, sectionView, stage);
            if (uiDocument?.ActiveView is not ViewPlan view || view.ViewType != ViewType.FloorPlan || view.IsTemplate)
            {
                Trail.Fail("AutoDimension.Environment", "not a floor plan or section");
                TaskDialog.Show(Title, "Open a floor plan or section view first.");
                return Result.Cancelled;
            }

            // A false result carries the message shown to the user. A true result with a null link
            // means the host view itself is measured.
            if (!LinkedPick.TryRead(uiDocument, view, out var link, out var linkMessage))
            {
                Trail.Fail("AutoDimension.Link", linkMessage);
                TaskDialog.Show(Title, linkMessage);
                return Result.Cancelled;
            }

            // A picked link reports what it offers itself; otherwise the host view is read.
            var (levelAvailability, otherGridAvailability, referenceAvailability) = link is not null
                ? link.TypeStates()
                : DimensionTypeStateReader.Read(uiDocument.Document, view);
            // The availability read from the link or the host view decides which types the dialog
            // enables. When none is enabled, the command stops before building the dialog.
            var defaults = DimensionTypeDefaults.For(levelAvailability, otherGridAvailability, referenceAvailability);
            if (defaults.Enabled == DimensionElementTypes.None)
            {
                Trail.Checkpoint("AutoDimension.Environment", "no ducts, pipes or penetrations");
                TaskDialog.Show(
                    Title,
                    link is null
                        ? "Nothing to dimension. This view shows no ducts, pipes or penetrations. Open a view that shows them."
                        : $"Nothing to dimension. This view shows no ducts or pipes in {link.Name}.");
                return Result.Cancelled;
            }

            // The false flag marks plan mode; ExecuteSection passes true. Grid sources always
            // begin with the host as id 0, followed by each link VisibleGridReader offers for this
            // view, taken from its (id, name) pairs.
            var viewModel = new AutoDimensionViewModel(view.Name, defaults, false)
            {
                GridSources = new[] { new AutoDimensionViewModel.GridOption(0, "Host") }
                    .Concat(VisibleGridReader.LinkChoices(uiDocument.Document, view).Select(link => new AutoDimensionViewModel.GridOption(link.Item1, link.Item2)))
                    .ToArray()
            };
            // Assigned in every branch below before use, or the method returns.
            AutoDimensionScope scope;
            // The window is built in both modes but shown only when there are no unattended
            // choices. An unattended run ignores the null result and always takes the
            // picked-elements scope.
            var shown = ShowWindow(viewModel, RevitWindowHandle.GetHandle(commandData.Application), _unattended is null);
            if (_unattended is not null)
                scope = AutoDimensionScope.PickedElements;
            else if (shown is { } choice)
                scope = choice;
            else
            {
                Trail.Checkpoint("AutoDimension.Dialog", "cancel");
                return Result.Cancelled;
            }

            // Types come from the view model in both modes, because the unattended choices replace
            // only the reference choices.
            var types = viewModel.Types;
            // The four nulls are PickedCount and the duct, pipe and penetration ids. A null
            // PickedCount marks a whole-view run, and Run keys search regions, telemetry and the
            // run report off it. The picked scope below fills them in with a record copy.
            var request = new RunRequest(types, null, null, null, null, link?.InstanceId,
                viewModel.MinimumLength.Millimetres, viewModel.MaximumExtension.Millimetres,
                _unattended ?? viewModel.ReferenceChoices, viewModel.Avoid);
            // Logs the full request, including the reference and avoid choices as their own string
            // forms.
            Trail.Checkpoint("AutoDimension.Dialog", $"scope={scope} types={types} minimumMm={request.MinimumMm} maximumExtensionMm={request.MaximumExtensionMm} {request.ReferenceChoices} {request.Avoid}");

            // Picking yields Elements: from the link's own document when a link was picked,
            // otherwise from the host selection or an interactive pick.
            if (scope == AutoDimensionScope.PickedElements)
            {
                var picked = link is not null
                    ? _unattended is not null
                        // An unattended run cannot prompt, so it takes every matching element of the link.
                        ? link.All(Categories(types).Item1)
                        // Pick on the view that drew them, not the host: linked geometry has no host element to select.
                        : link.Pick(uiDocument, Categories(types))
                    : _unattended is not null
                        ? uiDocument.Selection.GetElementIds().Select(uiDocument.Document.GetElement).OfType<Element>().ToList()
                        : Pick(uiDocument, types);
                // An empty result cancels quietly with no dialog. This includes an unattended run
                // started with nothing selected.
                if (picked.Count == 0)
                {
                    Trail.Checkpoint("AutoDimension.Select", "cancel");
                    return Result.Cancelled;
                }

                // Each list keeps only the picked elements in that type's categories, and only
                // when the type is enabled; otherwise it is an empty list.
                var ductIds = types.HasFlag(DimensionElementTypes.Ducts) ? IdsOf(picked, DuctCategories) : [];
                var pipeIds = types.HasFlag(DimensionElementTypes.Pipes) ? IdsOf(picked, PipeCategories) : [];
                // Only the host drawing has openings to measure: a picked link contributes ducts and pipes alone.
                var penoIds = types.HasFlag(DimensionElementTypes.Penetrations) && link is null
                    ? PenoDimensionCapture.Picked(picked) : [];
                // The types actually run are narrowed to those the selection supplied. For
                // example, Ducts|Pipes with three picked ducts and no pipes becomes Ducts alone,
                // so Run captures and plans only ducts.
                var selected = (ductIds.Count > 0 ? DimensionElementTypes.Ducts : DimensionElementTypes.None)
                    | (pipeIds.Count > 0 ? DimensionElementTypes.Pipes : DimensionElementTypes.None)
                    | (penoIds.Count > 0 ? DimensionElementTypes.Penetrations : DimensionElementTypes.None);
                // Reached when picks exist but none falls in an enabled type's categories, or
                // penetrations were the only enabled type under a link.
                if (selected == DimensionElementTypes.None)
                {
                    Trail.Checkpoint("AutoDimension.Select", $"nothing-to-dimension selected={picked.Count}");
                    TaskDialog.Show(Title, "Nothing to dimension. None of the selected elements is a penetration or fire damper.");
                    return Result.Cancelled;
                }

                // The record copy swaps in the narrowed types and sets PickedCount, which switches
                // Run from whole-view to picked behaviour.
                request = request with { Types = selected, PickedCount = picked.Count, DuctIds = ductIds, PipeIds = pipeIds, PenoIds = penoIds };
                Trail.Checkpoint("AutoDimension.Select", $"selected={picked.Count} ducts={ductIds.Count} pipes={pipeIds.Count} penetrations={penoIds.Count} link={link?.InstanceId.ToString() ?? "none"}");
            }

            // A fresh live strip and phase timeline per run.
            AutoTagLiveProgress.Reset(enabled: true);
            // The finally ends and disables live progress even when Run throws, before the outer
            // catch sees the exception.
            try
            {
                // Opened with the narrowed types and disposed when Run returns or throws.
                using var vortexWindow = AutoTagProgressWindowSession.TryOpen(ProgressWindowProfile.ForAutoDimension(request.Types));
                AutoTagLiveProgress.MarkRunStarted();
                return Run(commandData, services, configService, contextAccessor, uiDocument, view, request, stage);
            }
            finally
            {
                AutoTagLiveProgress.MarkRunEnded(reviewFollows: false);
                AutoTagLiveProgress.Reset(enabled: false);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit raises this exception type when a pick is cancelled with Escape. It ends the
            // command as Cancelled without calling the cancel recorder.
            Trail.Checkpoint("AutoDimension.Cancel", stage.Name);
            return Result.Cancelled;
        }
        catch (System.OperationCanceledException)
        {
            // Separate from Revit's cancel. It fires stage.RecordCancelled, which is set only once
            // Run begins, so a cancel before that sends no cancel telemetry.
            Trail.Checkpoint("AutoDimension.Cancelled", $"user-cancel-rolled-back stage={stage.Name}");
            stage.RecordCancelled?.Invoke();
            return Result.Cancelled;
        }
        catch (Exception exception)
        {
            // Error telemetry is tagged with the stage reached, for example
            // AutoDimension.PipeWrite, so the failing phase can be told apart.
            CommandErrorTelemetry.TryRecord(commandData, exception, $"AutoDimension.{stage.Name}");
            var reason = $"Auto Dimension failed: {ExceptionLocation.Summarize(exception)}. ";

            if (stage.DimensionsKept)
            {
                // The dimensions survived; only the bookkeeping trailing them died, so say that plainly
                // rather than implying the user's run was undone.
                TaskDialog.Show(Title, reason + "The dimensions were added; only the review panel could not open.");
                return Result.Succeeded;
            }

            // DimensionsKept is false here, either because the failure came before writing ended
            // or because nothing was created.
            return ExternalCommandResults.FailedWithDialog(Title, reason + "No dimensions were added. Try again or use Found a bug? if it keeps failing.");
        }
    }

    /// <summary>
    /// Builds the window and, when asked, shows it: the scope chosen, or null when it is closed
    /// without one. Kept apart so a runtime without WPF fails on this call, inside the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static AutoDimensionScope? ShowWindow(AutoDimensionViewModel viewModel, IntPtr owner, bool show)
    {
        // The window needs its view model even when not shown, so the unattended path still gets
        // the defaults and limits it holds.
        var window = new AutoDimensionWindow(viewModel);
        // Owned by Revit's main window as a blocking dialog, so it stays on top of Revit while
        // open.
        RevitDialogHelper.SetOwner(window, owner, RevitWindowChrome.BlockingDialog);
        // Null both when show is false and when the dialog closes without OK. The ribbon caller
        // treats null as a cancel.
        return show && window.ShowDialog() == true ? window.Scope : null;
    }

    /// <summary>
    /// Which Revit categories a selection means for the picked types, and what they are called in the prompt
    /// that asks for the selection.
    /// </summary>
    static (BuiltInCategory[] Categories, string Word) Categories(DimensionElementTypes types)
    {
        // Each enabled type contributes its categories and prompt word, always in the order ducts,
        // pipes, penetrations.
        var enabled = new[]
        {
            (Type: DimensionElementTypes.Ducts, Categories: DuctCategories, Word: "ducts"),
            (Type: DimensionElementTypes.Pipes, Categories: PipeCategories, Word: "pipes"),
            (Type: DimensionElementTypes.Penetrations, Categories: PenoDimensionCapture.Categories, Word: "penetrations")
        }
            .Where(type => types.HasFlag(type.Type))
            .ToArray();
        var words = enabled.Select(type => type.Word).ToArray();
        // Words join as an English list: one type gives "ducts", two give "ducts and pipes", three
        // give "ducts, pipes and penetrations". Single needs exactly one word in that branch, so
        // at least one of the three types must be set.
        var phrase = words.Length > 1
            ? string.Join(", ", words.Take(words.Length - 1)) + " and " + words.Last()
            : words.Single();

        // Distinct drops any category listed under more than one type, so the filter checks each
        // category once.
        return (enabled.SelectMany(type => type.Categories).Distinct().ToArray(), phrase);
    }

    /// <summary>
    /// Asks the user to pick elements of the chosen types; an element in a penetration category is accepted
    /// only when it is a penetration family.
    /// </summary>
    static IReadOnlyList<Element> Pick(UIDocument uiDocument, DimensionElementTypes types)
    {
        // Only the category array feeds the filter; the word goes into the status-bar prompt.
        var (categories, word) = Categories(types);

        // Created once per pick and handed to IsPeno on every filter call during it.
        var penoBySymbol = new Dictionary<ElementId, bool>();
        // An element passes when it is in an enabled category. An element in a penetration
        // category must also be a family instance that IsPeno accepts; ducts and pipes need only
        // the category test.
        var picked = uiDocument.Selection.PickObjects(ObjectType.Element, new ElementSelectionFilter(element =>
            IsOf(element, categories)
            && (!IsOf(element, PenoDimensionCapture.Categories) || element is FamilyInstance instance && PenoDimensionCapture.IsPeno(instance, penoBySymbol))),
            $"Select {word} to dimension. Press Finish when done, or Escape to cancel.");
        // A null result becomes an empty list, which Execute treats as a cancel.
        return picked is null
            ? []
            : picked.Select(reference => uiDocument.Document.GetElement(reference)).ToArray();
    }

    /// <summary>
    /// Keeps the order of the picked elements; the result is empty when none matches.
    /// </summary>
    static List<ElementId> IdsOf(IReadOnlyList<Element> elements, BuiltInCategory[] categories) =>
        elements.Where(element => IsOf(element, categories)).Select(element => element.Id).ToList();

    /// <summary>
    /// An element without a category never matches. The category's id value is cast to
    /// BuiltInCategory for the lookup, so only built-in categories can match.
    /// </summary>
    static bool IsOf(Element element, BuiltInCategory[] categories) =>
        element.Category is { } category && categories.Contains((BuiltInCategory)category.Id.GetIdValue());

    /// <summary>
    /// The floor-plan pipeline. Each phase renames stage, adds its timing to stage.Facts and writes
    /// a checkpoint, so a failure or cancel reports where it stopped. It returns Cancelled when
    /// nothing was planned or nothing was created, and Succeeded when at least one dimension was
    /// created.
    /// </summary>
    static Result Run(
        ExternalCommandData commandData,
        IServiceProvider services,
        IConfigService configService,
        IRevitContextAccessor contextAccessor,
        UIDocument uiDocument,
        ViewPlan view,
        RunRequest request,
        RunStage stage)
    {
        var document = uiDocument.Document;
        var revitWindowHandle = RevitWindowHandle.GetHandle(commandData.Application);
        var telemetryReporter = services.GetRequiredService<RevitTelemetryReporter>();
        // Runs for the whole method and supplies the processing time for cancel telemetry,
        // completion telemetry and the review panel.
        var total = Stopwatch.StartNew();
        // Zero until capture finishes. The cancel lambda reads the variable when it runs, so a
        // cancel during capture reports zero captured.
        var captured = 0;
        // Reads stage.Name and stage.Facts only when invoked, so a cancel reports the phase and
        // facts reached by then. Facts is copied into a new dictionary, so the extra keys never
        // land in stage.Facts.
        stage.RecordCancelled = () => telemetryReporter.RecordAutoDimensionCancelled(
            commandData.Application,
            document,
            view,
            configService.Current,
            new Dictionary<string, object?>(stage.Facts) { ["cancelledAtStage"] = stage.Name, ["processingTimeMs"] = total.ElapsedMilliseconds },
            captured);


        // One capture object serves ducts, pipes and the obstacle read below.
        var capture = new DimensionCapture(contextAccessor, services.GetRequiredService<IRevitDataBuilder>(),
            services.GetRequiredService<ICustomDataBuilder>(), configService);
        // Times consecutive phases. Lap, declared further down as a local function, returns the
        // elapsed milliseconds and restarts it, so captureMs, planMs, valuesMs and obstaclesMs are
        // back-to-back slices.
        var clock = Stopwatch.StartNew();
        stage.Name = "Capture";
        AutoTagLiveProgress.OnPhaseBegin(PhaseKind.ElementExtraction);
        // Every later read, plan and write is given this one frame, so their coordinates match.
        var frame = RevitViewContextReader.ReadCoordinateFrame(view);
        // Drawing, targets and members all come from the same open document: they agree by construction.
        var drawingClock = Stopwatch.StartNew();
        // drawingClock splits the capture into drawing, targets and members, and is restarted
        // after each read.
        var viewDrawing = DimensionViewDrawing.Read(document, view, frame);
        var drawingMs = drawingClock.ElapsedMilliseconds;
        drawingClock.Restart();
        // The user's reference choices and what the drawing shows both decide which grids and
        // references become targets.
        var targets = DimensionTargetCapture.Read(document, view, frame, request.ReferenceChoices, viewDrawing.Drawn);
        var targetsMs = drawingClock.ElapsedMilliseconds;
        drawingClock.Restart();
        // Each target becomes a DimensionGrid under its planner id, with its frame copied to carry
        // the target's stations.
        var grids = targets.Targets.Select(t => new DimensionGrid(
            targets.PlannerIds[t.Key], t.Name, t.Frame with { Stations = t.Stations })).ToArray();
        // References are re-keyed from target keys to the same planner ids the grids carry, so
        // both writers find a request's reference by the id the plans use.
        var referencesByIdValue = targets.References.ToDictionary(p => targets.PlannerIds[p.Key], p => p.Value);
        // Captured here, while its link document is still loaded, so the run computes on the retained snapshot.
        var linkedSource = DimensionMemberSource.Of(document, request.LinkInstanceId)
            ?? throw new InvalidOperationException("The selected link is no longer loaded.");

        // Each type is captured only if its flag survived narrowing. In a whole-view run the id
        // lists passed are null.
        var captureResult = request.Types.HasFlag(DimensionElementTypes.Ducts)
            ? capture.Capture(request.DuctIds, request.LinkInstanceId, grids, targets, request.MaximumExtensionMm)
            : null;
        var pipeCaptureResult = request.Types.HasFlag(DimensionElementTypes.Pipes)
            ? capture.CapturePipes(request.PipeIds, request.LinkInstanceId, grids, targets, request.MaximumExtensionMm)
            : null;
        // With picked ids, only those items are read. Otherwise every penetration instance the
        // view collector finds is turned into an item.
        IReadOnlyList<PenoDimensionItem>? penoItems = request.Types.HasFlag(DimensionElementTypes.Penetrations)
            ? request.PenoIds is { } picked
                // Only the host view reaches here: Execute drops the penetration type when a link is chosen.
                ? PenoDimensionCapture.PickedItems(document, view, frame, picked)
                : PenoDimensionCapture.Items(document, view, frame,
                    PenoDimensionCapture.Penos(new FilteredElementCollector(document, view.Id)).Select(instance => instance.Id).ToList())
            : null;
        var memberReadMs = drawingClock.ElapsedMilliseconds;

        // Covers everything since clock started, including the three timed reads above.
        var captureMs = Lap();
        var viewCrop = DimensionCapture.ViewCrop(view, frame);
        var scale = view.Scale;
        var gridCount = grids.Length;
        var ductCount = captureResult?.Emission.SelectedDuctIds.Count ?? 0;
        var pipeCount = pipeCaptureResult?.Emission.SelectedPipeIds.Count ?? 0;
        var penoCount = penoItems?.Count ?? 0;
        // Read once and reused by the layout settings and the completion telemetry.
        var textStyle = DimensionWriter.TextStyle(document);
        // From here, a cancel reports the total captured across the three kinds.
        captured = ductCount + pipeCount + penoCount;
        // A whole-view run records 0, because PickedCount is null there.
        stage.Facts["pickedCount"] = request.PickedCount ?? 0;
        stage.Facts["ductsCaptured"] = ductCount;
        stage.Facts["pipesCaptured"] = pipeCount;
        stage.Facts["penetrationsCaptured"] = penoCount;
        stage.Facts["gridsVisible"] = gridCount;
        stage.Facts["captureMs"] = captureMs;
        stage.Facts["drawingMs"] = drawingMs;
        stage.Facts["targetsMs"] = targetsMs;
        stage.Facts["membersMs"] = memberReadMs;
        // existingPairs adds the duct and pipe pairs already dimensioned; penetrations are not
        // included in that sum.
        Trail.Checkpoint("AutoDimension.Capture", $"ducts={ductCount} pipes={pipeCount} penetrations={penoCount} grids={gridCount} " +
            $"existingPairs={(captureResult?.DimensionedPairs.Count ?? 0) + (pipeCaptureResult?.DimensionedPairs.Count ?? 0)} ms={captureMs} " +
            $"(drawing={drawingMs} targets={targetsMs} members={memberReadMs})");

        stage.Name = "Plan";
        // Duct requests are planned from the emission, then pruned of pairs already dimensioned,
        // then of runs under the minimum. Layout, unplaced and outcomes start empty and are filled
        // in after writing.
        var ductRun = captureResult is null ? null : new DuctDimensionRunResult(
            DimensionRequestPlanner.ExcludeShorterThan(
                DimensionRequestPlanner.ExcludeAlreadyDimensioned(
                    DimensionRequestPlanner.Plan(captureResult.Emission),
                    captureResult.DimensionedPairs),
                request.MinimumMm),
            null, null, Array.Empty<DimensionUnplacedRequest>(), Array.Empty<DimensionWriteOutcome>());
        // The pipe planner takes the dimensioned pairs and the minimum itself, and yields bundles
        // of legs rather than requests.
        var pipeRun = pipeCaptureResult is null ? null : new PipeDimensionRunResult(
            PipeDimensionPlanner.Plan(pipeCaptureResult.Emission, pipeCaptureResult.DimensionedPairs, request.MinimumMm),
            null, null,
            Array.Empty<PipeDimensionWriteOutcome>());
        // The penetration plan needs the grids, the existing pairs restricted to these items' ids,
        // the extension limit and the view scale.
        var penoRun = penoItems is null ? null : new PenoDimensionRunResult(
            PenoDimensionPlanner.Plan(new PenoDimensionEmissionInput(
                penoItems, grids, DimensionCapture.DimensionedPairs(targets, penoItems.Select(item => item.Id).ToHashSet()),
                request.MaximumExtensionMm, scale)),
            null, null, Array.Empty<DimensionUnplacedRequest>(), Array.Empty<DimensionWriteOutcome>());
        var planMs = Lap();
        // The ducts' requests first, so their codes stay D1, D2, …; the penetrations' continue the numbering.
        var requests = (ductRun?.Plan.Requests ?? [])
            .Concat(penoRun?.Plan.Requests ?? []).ToArray();
        var hasRequests = requests.Length > 0;
        // False when pipeRun is null, because comparing a null count with 0 is false.
        var hasPipeWork = pipeRun?.Plan.Bundles.Count > 0;
        stage.Facts["planMs"] = planMs;
        stage.Facts["requestsPlanned"] = ductRun?.Plan.Requests.Count ?? 0;
        stage.Facts["pipeLegsPlanned"] = pipeRun?.Plan.Bundles.Sum(bundle => bundle.Legs.Count) ?? 0;
        stage.Facts["penetrationRequestsPlanned"] = penoRun?.Plan.Requests.Count ?? 0;
        // Skip counts by reason; the value is null when penetrations were not run.
        stage.Facts["penetrationSkips"] = penoRun?.Plan.Skips.GroupBy(skip => skip.Reason)
            .ToDictionary(group => group.Key.ToString(), group => group.Count());
        Trail.Checkpoint(
            "AutoDimension.Plan",
            $"requests={ductRun?.Plan.Requests.Count ?? 0} skipped={ductRun?.Plan.Skips.Count ?? 0} " +
            $"pipeLegs={pipeRun?.Plan.Bundles.Sum(bundle => bundle.Legs.Count) ?? 0} pipeSkipped={pipeRun?.Plan.Skips.Count ?? 0} " +
            $"penetrationRequests={penoRun?.Plan.Requests.Count ?? 0} penetrationSkipped=[{string.Join(",", (penoRun?.Plan.Skips ?? Array.Empty<PenoDimensionSkip>()).GroupBy(skip => skip.Reason).Select(group => $"{group.Key}:{group.Count()}"))}] " +
            $"ms={planMs} " +
            $"why=[{string.Join(",", (ductRun?.Plan.Skips ?? Array.Empty<DimensionRequestSkip>()).GroupBy(skip => skip.Reason).Select(group => $"{group.Key}:{group.Count()}"))}]");

        // A local function called at the early exit and after writing. It reads ductRun, pipeRun
        // and penoRun when called, so the later call sees the outcomes assigned after writing. The
        // payload's keys win over stage.Facts, and a telemetry failure is logged instead of
        // thrown.
        void RecordCompleted(int regionCount, IReadOnlyList<DimensionAvoidanceObstacle> avoided, DimensionRunTimings? runTimings) =>
            RecordWithoutFailingTheRun(() => telemetryReporter.RecordAutoDimensionCompleted(
                commandData.Application,
                document,
                view,
                configService.Current,
                WithFacts(DimensionTelemetryPayloadBuilder.Build(
                    request.PickedCount is null,
                    request.PickedCount ?? 0,
                    request.MinimumMm,
                    ductCount,
                    gridCount,
                    ductRun?.Plan ?? new DimensionRequestPlan(Array.Empty<DimensionRequest>(), Array.Empty<DimensionRequestSkip>()),
                    regionCount,
                    avoided,
                    ductRun?.Unplaced ?? Array.Empty<DimensionUnplacedRequest>(),
                    ductRun?.Outcomes ?? Array.Empty<DimensionWriteOutcome>(),
                    textStyle,
                    runTimings,
                    total.ElapsedMilliseconds, request.Types, pipeCount,
                    pipeRun, request.MaximumExtensionMm, ductRun?.AddedPastEnd ?? 0,
                    penoCount, penoRun),
                    stage.Facts),
                ductCount + pipeCount + penoCount));

        // With no duct or penetration requests and no pipe bundles, nothing is laid out. The
        // review still opens to show what was skipped, and the command returns Cancelled.
        if (!hasRequests && !hasPipeWork)
        {
            AutoTagLiveProgress.MarkRunEnded(reviewFollows: false);
            stage.Name = "Review";
            RecordCompleted(0, Array.Empty<DimensionAvoidanceObstacle>(), null);
            ShowReview(document, view, revitWindowHandle, DimensionReviewContent.From(ductRun, pipeRun, penoRun, request.MinimumMm, total.Elapsed, request.LinkInstanceId));
            return Result.Cancelled;
        }

        DimensionValueSizes textSize;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.read"))
            textSize = DimensionValueSizes.Read(document, view);
        // Placement padding comes from the configured global settings at this view's scale, with
        // leaders on the left or right side only.
        var placement = GlobalPlacementSettings.FromConfig(configService.Current.AutoTagMapping?.GlobalPlacementSettings, scale, LeaderAttachmentSides.LeftRightOnly);
        // Starts from the view scale, text style and read value length, plus the user's extension
        // limit. The next copy replaces the label-to-label and label-to-model clearances with the
        // configured placement padding.
        var settings = DimensionLayoutSettings.ForScale(scale, textStyle, textSize.LengthMm) with
        {
            MaximumExtensionMm = request.MaximumExtensionMm
        };
        settings = settings with
        {
            Profile = settings.Profile with
            {
                ClearanceMm = placement.InterTagPaddingMm,
                ModelClearanceMm = placement.ModelGeometryPaddingMm
            }
        };

        // Measure what will actually be written: the text that is longer than its line is exactly the point of
        // this feature, and an estimate there would widen a line over a label the measurer then draws narrower.
        stage.Name = "Values";
        // Filled by the hook below. The hook records each distance and returns null, and it lives
        // only in sizingSettings, so settings itself is left unchanged.
        var distances = new List<double>();
        var sizingSettings = settings with
        {
            Profile = settings.Profile with { ValueLengthMm = mm => { distances.Add(mm); return null; } }
        };
        // A dry run that only collects every distance a dimension value will show.
        DimensionLayoutPlanner.SearchRegions(requests, viewCrop, sizingSettings);
        // Pipe bundles go through the same dry run, so their distances are measured too.
        if (pipeRun is not null) PipeDimensionStackPlacer.SearchRegions(pipeRun.Plan.Bundles, viewCrop, sizingSettings);
        // Diagnostics only. The lap reading here is clock's time since the last Lap, without
        // restarting it.
        AutoTagPerformanceDiagnosticsLogger.Write("VALUES distances=" + distances.Count
            + " distinct=" + distances.Distinct().Count() + " lapMs=" + clock.ElapsedMilliseconds);
        string? textSizing;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.values.measure"))
            textSizing = textSize.Measure(document, view, distances);
        // Reassigned after measuring, so every search, layout and write from here on uses the
        // measured value sizes.
        settings = settings with { Profile = textSize.Apply(settings.Profile) };
        // Includes the dry run as well as the measurement.
        var valuesMs = Lap();
        stage.Facts["valuesMs"] = valuesMs;
        Trail.Checkpoint("AutoDimension.Values", $"{textSizing} witness={settings.Profile.WitnessExtensionMm:0.#} mm ms={valuesMs}");

        // Read the model where it is, so a dimension is held off what was drawn there.
        stage.Name = "Obstacles";
        AutoTagLiveProgress.OnPhaseBegin(PhaseKind.ViewDrawing);
        // Built only for a picked run and passed to CaptureObstacles. A whole-view run passes
        // null, and its telemetry and report record zero regions.
        List<Rect2D>? searchRegions = null;
        if (request.PickedCount is not null)
        {
            searchRegions = new List<Rect2D>();
            searchRegions.AddRange(DimensionLayoutPlanner.SearchRegions(requests, viewCrop, settings));
            if (pipeRun is not null)
                searchRegions.AddRange(PipeDimensionStackPlacer.SearchRegions(pipeRun.Plan.Bundles, viewCrop, settings));
        }
        // Mechanical is added when ducts were captured and Plumbing when pipes were; a
        // penetration-only run passes an empty set.
        var trades = new HashSet<EmzTrade>();
        if (ductRun is not null) trades.Add(EmzTrade.Mechanical);
        if (pipeRun is not null) trades.Add(EmzTrade.Plumbing);
        // A linked pick reads obstacles from the same link document the run measures; a host run reads its own document.
        var obstacles = capture.CaptureObstacles(frame, searchRegions,
            settings.Profile.TextHeightMm, viewDrawing, request.Avoid, trades, request.LinkInstanceId);

        // The penetrations' own bodies are obstacles too, so the dimensions keep off the openings they measure.
        if (penoItems is not null && penoItems.Count > 0)
            obstacles = obstacles.Concat(PenoDimensionPlanner.BodyObstacles(penoItems)).ToArray();
        // Includes the penetration body obstacles added above.
        var obstaclesMs = Lap();
        stage.Facts["obstaclesMs"] = obstaclesMs;
        stage.Facts["obstacles"] = obstacles.Count;
        stage.Facts["searchRegions"] = searchRegions?.Count ?? 0;
        Trail.Checkpoint("AutoDimension.Obstacles",
            $"regions={searchRegions?.Count ?? 0} obstacles={obstacles.Count} ms={obstaclesMs}");

        // Ducts and pipes together are written inside one transaction group so the run undoes as one step;
        // a single kind writes its own transaction.
        var assimilateMs = 0L;
        // Layout times add into assimilateMs and write times into writeMs, for ducts and pipes
        // alike; both end up in DimensionRunTimings.
        var writeMs = 0L;
        // Called from capture onward; C# lets a local function be used before its declaration.
        long Lap() { var elapsed = clock.ElapsedMilliseconds; clock.Restart(); return elapsed; }
        // A group is made only when both request kinds exist. The duct writer is told whether to
        // commit on its own through its group-is-null argument.
        var group = hasRequests && hasPipeWork
            ? new TransactionGroup(document, TransactionGroupName) : null;
        // Any exception inside rolls back a group that started but did not end, then rethrows. The
        // finally disposes the group in every case.
        try
        {
            group?.Start();

        // Stays empty when there are no duct or penetration requests, so pipes are then placed
        // against the obstacles alone.
        IReadOnlyList<DimensionFootprint> held = Array.Empty<DimensionFootprint>();
        if (hasRequests)
        {
        // One layout serves both duct and penetration requests, so they compete for the same
        // space.
        stage.Name = "Layout";
        AutoTagLiveProgress.OnPhaseBegin(PhaseKind.Placement);
        var layoutInput = new DimensionLayoutInput(requests, obstacles, viewCrop, settings);
        var layout = DimensionLayoutPlanner.Plan(layoutInput);
        var layoutUnplaced = DimensionLayoutDiagnosis.Unplaced(layout);
        var layoutMs = Lap();
        assimilateMs += layoutMs;
        stage.Facts["ductLayoutMs"] = layoutMs;
        stage.Facts["ductLayoutStages"] = layout.StageMs;
        // Only ranked candidates among the joint choices count as placed; OfType drops the others.
        var placed = layout.Solution.Joint.Choices.Select(c => c.Candidate).OfType<RankedDimensionCandidate>().ToArray();
        // pastGrid counts labels set beyond the grid point, and overhang counts the remaining
        // labels that start behind it. besideLine below is whatever is left.
        var pastGrid = placed.Count(c => c.TextPastGrid);
        var overhang = placed.Count(c => !c.TextPastGrid && Overhangs(c, settings.Profile));
        // Counts the past-grid labels whose value, with clearance on both sides, is longer than
        // the line itself.
        var dueToLine = placed.Count(c => c.TextPastGrid && LongerThanLine(c, settings.Profile));
        Trail.Checkpoint("AutoDimension.Layout",
            $"placed={placed.Length} besideLine={placed.Length - pastGrid - overhang} overhang={overhang} pastGrid={pastGrid} " +
            $"(valueLongerThanLine={dueToLine}) unplaced={layoutUnplaced.Count} ms={layoutMs} ({layout.StageMs})");
        // Blockers are counted once per kind per unplaced request. Corridor statuses are summed by
        // key across all unplaced requests.
        Trail.Checkpoint("AutoDimension.Unplaced",
            "reasons=" + string.Join(",", layoutUnplaced.GroupBy(u => u.Reason).Select(g => $"{g.Key}:{g.Count()}")) +
            " blockedBy=" + string.Join(",", layoutUnplaced.SelectMany(u => u.Blockers.Select(b => b.Kind).Distinct()).GroupBy(kind => kind).Select(g => $"{g.Key}:{g.Count()}")) +
            " corridors=" + string.Join(",", layoutUnplaced.SelectMany(u => u.CorridorStatuses).GroupBy(pair => pair.Key).Select(g => $"{g.Key}:{g.Sum(pair => pair.Value)}")));
        // Each obstructed unplaced entry is mapped back to its request through the layout's
        // requests by request id.
        var noCorridor = layoutUnplaced.Where(u => u.Reason == DimensionUnplacedReason.Obstructed)
            .Select(u => layout.Requests.First(r => r.Request.RequestId == u.RequestId).Request).ToArray();
        // For each obstructed request, counts every member's no-line cause on its own grid ("ok"
        // when none) and groups requests by the first word of the grid name. It also counts
        // requests where one of their first four alternatives gives every member a line.
        Trail.Checkpoint(
            "AutoDimension.NoLine",
            "first=" + string.Join(",", noCorridor.SelectMany(r => r.MembersInOrder.Select(m => DimensionLayoutDiagnosis.NoLineCause(m, r.Grid) ?? "ok"))
                .GroupBy(c => c).Select(g => $"{g.Key}:{g.Count()}")) +
            " kind=" + string.Join(",", noCorridor.GroupBy(r => r.Grid.Name.Split(' ')[0]).Select(g => $"{g.Key}:{g.Count()}")) +
            $" anyFallbackWorks={noCorridor.Count(r => r.Alternatives.Take(4).Any(alt => r.MembersInOrder.All(m => DimensionLayoutDiagnosis.NoLineCause(m, alt) is null)))}" +
            $" withAlternatives={noCorridor.Count(r => r.Alternatives.Count > 0)}");
        stage.Name = "Write";
        AutoTagLiveProgress.OnPhaseBegin(PhaseKind.WriteBack);
        // Wraps the layout and settings. After writing, its held footprints go on to the pipe
        // layout.
        var attempts = new DimensionPlacementAttempts(layout, settings);
        // The written references and linked source are the ones captured above, so dimensions
        // attach to the same document the run measured.
        var outcomes = DimensionWriter.Write(document, view, frame, attempts, true, group is null, referencesByIdValue, linkedSource, textSize);
        var writeDuctMs = Lap();
        writeMs += writeDuctMs;
        stage.Facts["ductWriteMs"] = writeDuctMs;
        Trail.Checkpoint(
            "AutoDimension.Write",
            $"created={outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created)} " +
            $"failed={outcomes.Count(outcome => outcome.Status != DimensionWriteStatus.Created)} ms={writeDuctMs}");
        // The shared layout is split back by request id. Ids issued by the penetration plan go to
        // penoRun and all others to ductRun, compared ordinally.
        var penoRequests = new HashSet<string>(penoRun?.Plan.Requests.Select(r => r.RequestId) ?? [], StringComparer.Ordinal);
        if (ductRun is not null) ductRun = ductRun with
        {
            LayoutInput = layoutInput, Layout = layout,
            Unplaced = layoutUnplaced.Where(u => !penoRequests.Contains(u.RequestId)).ToArray(),
            Outcomes = outcomes.Where(o => !penoRequests.Contains(o.RequestId)).ToArray()
        };
        // Both runs keep the shared layout input and layout; only unplaced and outcomes are split.
        if (penoRun is not null) penoRun = penoRun with
        {
            LayoutInput = layoutInput, Layout = layout,
            Unplaced = layoutUnplaced.Where(u => penoRequests.Contains(u.RequestId)).ToArray(),
            Outcomes = outcomes.Where(o => penoRequests.Contains(o.RequestId)).ToArray()
        };
        stage.Facts["penetrationsAdded"] = penoRun?.Outcomes.Count(o => o.Status == DimensionWriteStatus.Created) ?? 0;
        // Footprints of the duct and penetration dimensions, passed to the pipe layout so pipe
        // stacks avoid them.
        held = attempts.Held;
        }

        if (hasPipeWork)
        {
            // Pipes go after the ducts, so their stacks keep clear of the duct dimensions already held.
            var (pipeLayoutPhase, pipeWritePhase) = ProgressWindowProfile.AutoDimensionPipePhases(request.Types);
            stage.Name = "PipeLayout";
            AutoTagLiveProgress.OnPhaseBegin(pipeLayoutPhase);
            // pipeRun is not null here, because hasPipeWork is true only when it has bundles.
            var pipeInput = new PipeDimensionLayoutInput(pipeRun!.Plan.Bundles, obstacles,
                held, viewCrop, settings);
            var pipeLayout = PipeDimensionStackPlacer.Place(pipeInput);
            var pipeLayoutMs = Lap();
            assimilateMs += pipeLayoutMs;
            stage.Facts["pipeLayoutMs"] = pipeLayoutMs;
            Trail.Checkpoint("AutoDimension.PipeLayout",
                $"stacks={pipeLayout.Stacks.Count} unplaced={pipeLayout.Unplaced.Count} ms={pipeLayoutMs}");
            stage.Name = "PipeWrite";
            // The pipe layout and write phases depend on the types. When both map to the same
            // phase, the write step does not start it again.
            if (pipeWritePhase != pipeLayoutPhase)
                AutoTagLiveProgress.OnPhaseBegin(pipeWritePhase);
            var pipeOutcomes = PipeDimensionWriter.Write(
                document, view, frame, pipeLayout, settings.Profile, true,
                referencesByIdValue, linkedSource, textSize);
            // Write time only; pipe layout time went into assimilateMs.
            var pipeWriteMs = Lap();
            writeMs += pipeWriteMs;
            stage.Facts["pipeWriteMs"] = pipeWriteMs;
            Trail.Checkpoint(
                "AutoDimension.PipeWrite",
                $"created={pipeOutcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created)} " +
                $"failed={pipeOutcomes.Count(outcome => outcome.Status != DimensionWriteStatus.Created)} ms={pipeWriteMs}");
            // Replaces the empty layout and outcomes the plan started with, so the telemetry,
            // report and review see them.
            pipeRun = pipeRun with { LayoutInput = pipeInput, Layout = pipeLayout, Outcomes = pipeOutcomes };
        }

        if (group is not null)
        {
            // Live progress is locked before the group is kept or dropped.
            AutoTagLiveProgress.LockForCommit();
            if (Added(ductRun, pipeRun, penoRun) == 0)
            {
                // Nothing was written, so there is nothing to keep: the group is rolled back.
                group.RollBack();
            }
            else
            {
                // Merges the group into one undo step. Any status other than Committed is thrown
                // while DimensionsKept is still false, so Execute reports that no dimensions were
                // added.
                var status = AssimilateTimed(group);
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException($"Revit did not keep the dimensions ({status}).");
            }
        }
        }
        catch
        {
            // Rolls back only a group that started and has not ended; a group already rolled back
            // or assimilated is left alone.
            if (group is not null && group.HasStarted() && !group.HasEnded()) group.RollBack();
            throw;
        }
        finally
        {
            group?.Dispose();
        }
        AutoTagLiveProgress.MarkRunEnded(reviewFollows: false);
        stage.Name = "Review";
        // Counts Created outcomes across ducts, pipes and penetrations after any group has been
        // kept.
        var addedCount = Added(ductRun, pipeRun, penoRun);
        // From here, losing the bookkeeping below is not losing the run: the dimensions are in the model already.
        stage.DimensionsKept = addedCount > 0;
        // Holds capture, plan, obstacle, summed layout and summed write times; the values phase is
        // not in it.
        var timings = new DimensionRunTimings(captureMs, planMs, obstaclesMs, assimilateMs, writeMs);
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.review.telemetry"))
            RecordCompleted(searchRegions?.Count ?? 0, obstacles, timings);
        string? runReport;
        using (var _ = AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.review.runReport"))
            runReport = DimensionRunReport.Write(view.Id.GetIdValue(), view.Name,
                (request.PickedCount is { } count ? $"{count} picked" : "Whole active view")
                + $", skip runs under {request.MinimumMm} mm, extend up to {request.MaximumExtensionMm} mm past an end",
                ductRun, pipeRun, penoRun, searchRegions?.Count ?? 0, timings, textSize.Lengths);
        Galvoto.Compute.Review.ReviewPanelContent panelContent;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.review.content"))
            panelContent = DimensionReviewContent.From(ductRun, pipeRun, penoRun, request.MinimumMm, total.Elapsed, request.LinkInstanceId);
        // A null run report is logged as "not written".
        Logger.Info($"{Title}: {panelContent.Summary} Run report: {runReport ?? "not written"}");
        AutoTagPerformanceDiagnosticsLogger.Write($"REVIEW_SHOWN elapsedMs={total.ElapsedMilliseconds}");
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.review.windowOpen"))
            ShowReview(document, view, revitWindowHandle, panelContent);
        Trail.Checkpoint("AutoDimension.Done", panelContent.Summary);
        // A run that completed without creating any dimension still returns Cancelled.
        return addedCount > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// A section view dimensions ducts and equipment through the section runner rather than the plan pipeline;
    /// penetrations are not measured there.
    /// </summary>
    static Result ExecuteSection(
        ExternalCommandData commandData,
        IServiceProvider services,
        IConfigService configService,
        UIDocument uiDocument,
        ViewSection view,
        RunStage stage)
    {
        // The same classifier reads what the section offers and is passed to the section runner.
        var classifier = new SectionRevitFanClassifier();
        var (levelAvailability, referenceAvailability) = DimensionTypeStateReader.ReadSection(uiDocument.Document, view, classifier);
        // Section defaults use level and reference availability only; there is no other-grid or
        // link reading here.
        var defaults = DimensionTypeDefaults.ForSection(levelAvailability, referenceAvailability);
        if (defaults.Enabled == DimensionElementTypes.None)
        {
            Trail.Checkpoint("AutoDimension.Environment", "section has no ducts or equipment");
            TaskDialog.Show(Title, "Nothing to dimension. This section shows no ducts or equipment.");
            return Result.Cancelled;
        }

        // True marks section mode. No grid sources are set, and _unattended is not read on this
        // path, so the window is always shown.
        var viewModel = new AutoDimensionViewModel(view.Name, defaults, true);
        var window = new AutoDimensionWindow(viewModel);
        RevitDialogHelper.SetOwner(window, RevitWindowHandle.GetHandle(commandData.Application), RevitWindowChrome.BlockingDialog);
        // Cancelling, or closing without a scope, ends the command.
        if (window.ShowDialog() != true || window.Scope is not { } scope)
        {
            Trail.Checkpoint("AutoDimension.Dialog", "cancel");
            return Result.Cancelled;
        }

        var types = viewModel.Types;
        ICollection<ElementId>? pickedIds = null;
        int? pickedCount = null;

        Trail.Checkpoint("AutoDimension.Dialog", $"view=section scope={scope} types={types}");
        if (scope == AutoDimensionScope.PickedElements)
        {
            // Exactly Ducts or exactly Equipment picks that kind's categories; any other set,
            // including both, takes terminals, fittings and equipment together.
            var filter = types switch
            {
                DimensionElementTypes.Ducts => ("ducts", SectionDuctCategories),
                DimensionElementTypes.Equipment => ("equipment", EquipmentCategories),
                _ => ("ducts and equipment", SectionDuctCategories.Concat(EquipmentCategories).ToArray())
            };
            // Section picks test the category only; there is no penetration check as in plan
            // picks.
            var picked = uiDocument.Selection.PickObjects(ObjectType.Element, new ElementSelectionFilter(element => IsOf(element, filter.Item2)),
                $"Select {filter.Item1} to dimension. Press Finish when done, or Escape to cancel.");
            if (picked is null || picked.Count == 0)
            {
                Trail.Checkpoint("AutoDimension.Select", "cancel");
                return Result.Cancelled;
            }

            var elements = picked.Select(reference => uiDocument.Document.GetElement(reference)).ToArray();
            // pickedIds stays null for a whole-view section run, and pickedCount stays null too,
            // which marks the telemetry as whole-view.
            pickedIds = elements.Select(e => e.Id).ToList();
            pickedCount = elements.Length;
            Trail.Checkpoint("AutoDimension.Select", $"selected={elements.Length}");
        }

        // A fresh live strip and phase timeline per run.
        AutoTagLiveProgress.Reset(enabled: true);
        try
        {
            using var vortexWindow = AutoTagProgressWindowSession.TryOpen(ProgressWindowProfile.ForAutoDimensionSection(types));
            AutoTagLiveProgress.MarkRunStarted();
            var total = Stopwatch.StartNew();
            // The minimum duct length applies only when the view model shows that option;
            // otherwise 0 is passed as the minimum.
            var minimumMm = viewModel.ShowSectionMinimumDuctLength ? viewModel.MinimumDuctLength.Millimetres : 0;
            // The callback renames stage as the runner moves through its phases, so a failure or
            // cancel inside it reports the runner's phase.
            var result = SectionDimensionRunner.Run(
                services, uiDocument, view, types, viewModel.MaximumExtension.Millimetres, minimumMm, pickedIds, classifier,
                name => stage.Name = name);
            AutoTagLiveProgress.MarkRunEnded(reviewFollows: false);
            stage.Name = "Review";

            // Only Created outcomes count. Setting DimensionsKept from them lets a later review
            // failure return Succeeded.
            var added = result.Outcomes.Count(o => o.Status == DimensionWriteStatus.Created);
            stage.DimensionsKept = added > 0;
            var telemetryReporter = services.GetRequiredService<RevitTelemetryReporter>();
            RecordWithoutFailingTheRun(() => telemetryReporter.RecordAutoDimensionCompleted(
                commandData.Application,
                uiDocument.Document,
                view,
                configService.Current,
                DimensionTelemetryPayloadBuilder.BuildSection(
                    pickedCount is null, pickedCount ?? 0, types,
                    result.Capture.Emission.SelectedElementIds.Count, result.Capture.Emission.Levels.Count,
                    result.Plan, result.Obstacles, result.Unplaced, result.Outcomes,
                    result.TextStyle, result.Timings, total.ElapsedMilliseconds),
                result.Capture.Emission.SelectedElementIds.Count));

            // The minimum is passed so the review shows the limit the run used.
            var content = DimensionReviewContent.FromSection(result, total.Elapsed, minimumMm);
            Logger.Info($"{Title} (section): {content.Summary}");
            ShowReview(uiDocument.Document, view, RevitWindowHandle.GetHandle(commandData.Application), content);
            Trail.Checkpoint("AutoDimension.Done", content.Summary);
            // Cancelled when nothing was created, as in the plan path.
            return added > 0 ? Result.Succeeded : Result.Cancelled;
        }
        finally
        {
            // The finally repeats the end call and disables live progress even when the runner
            // throws.
            AutoTagLiveProgress.MarkRunEnded(reviewFollows: false);
            AutoTagLiveProgress.Reset(enabled: false);
        }
    }

    /// <summary>
    /// Projects the label centre onto the line from grid point to reference point and subtracts
    /// half the label length, giving where the label's near end sits along the line. Below −0.5 mm
    /// it starts behind the grid point. Example: a 10 mm line with the centre 3 mm along and an 8
    /// mm label gives 3 − 4 = −1, an overhang. A line under 1e-6 mm never counts.
    /// </summary>
    static bool Overhangs(RankedDimensionCandidate candidate, DimensionSearchProfile profile)
    {
        var alongX = candidate.ReferencePointMm.X - candidate.GridPointMm.X;
        var alongY = candidate.ReferencePointMm.Y - candidate.GridPointMm.Y;
        var lineMm = Math.Sqrt(alongX * alongX + alongY * alongY);
        if (lineMm < 1e-6)
            return false;

        var overhangMm = ((candidate.TextCenterMm.X - candidate.GridPointMm.X) * alongX
            + (candidate.TextCenterMm.Y - candidate.GridPointMm.Y) * alongY) / lineMm
            - (candidate.TextLengthMm ?? profile.TextLengthMm) / 2;
        return overhangMm < -0.5;
    }

    /// <summary>True when the label alone is longer than the line it labels, so it could not even span the line.</summary>
    static bool LongerThanLine(RankedDimensionCandidate candidate, DimensionSearchProfile profile)
    {
        // The label length plus clearance on both sides is compared with the line. Example: a 6 mm
        // label with 1 mm clearance needs 8 mm, so a 7 mm line counts as too short.
        var dx = candidate.ReferencePointMm.X - candidate.GridPointMm.X;
        var dy = candidate.ReferencePointMm.Y - candidate.GridPointMm.Y;
        return (candidate.TextLengthMm ?? profile.TextLengthMm) + 2 * profile.ClearanceMm > Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// A null run adds zero, so a kind that was not run never counts.
    /// </summary>
    static int Added(DuctDimensionRunResult? ducts, PipeDimensionRunResult? pipes, PenoDimensionRunResult? penos) =>
        (ducts?.Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created) ?? 0)
        + (penos?.Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created) ?? 0)
        + (pipes?.Outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created) ?? 0);

    /// <summary>
    /// A telemetry failure is logged to the trail and swallowed, so it cannot change the command's
    /// result or trigger the failure dialog.
    /// </summary>
    static void RecordWithoutFailingTheRun(Action record)
    {
        try
        {
            record();
        }
        catch (Exception exception)
        {
            Trail.Fail("AutoDimension.Telemetry.Completed", exception);
        }
    }

    static void ShowReview(Document document, Autodesk.Revit.DB.View view, IntPtr revitWindowHandle, Galvoto.Compute.Review.ReviewPanelContent content)
    {
        // Keyed by element id value. Ids that no longer resolve in the document are left out
        // rather than failing the review.
        var elementUids = new Dictionary<long, string>();
        foreach (var id in DimensionReviewContent.ElementIds(content))
            if (document.GetElement(id.CreateElementId()) is { } element)
                elementUids[id] = element.UniqueId;
        // The stored review is tied to this document and view id.
        var source = new TaggingReviewSource(document, view.Id.GetIdValue());
        DimensionReviewStore.Show(DimensionReviewStore.Store(source, content, elementUids), revitWindowHandle);
    }

    static IReadOnlyDictionary<string, object?> WithFacts(IReadOnlyDictionary<string, object?> payload, IReadOnlyDictionary<string, object?> facts)
    {
        // Keys compare ordinally, so keys that differ only in case stay apart.
        var merged = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var pair in payload)
            merged[pair.Key] = pair.Value;
        // The payload's own keys win; the host facts only add what it does not already carry.
        foreach (var pair in facts)
            if (!merged.ContainsKey(pair.Key))
                merged[pair.Key] = pair.Value;
        return merged;
    }

    /// <summary>
    /// Times only the merge; the caller checks the returned status.
    /// </summary>
    static TransactionStatus AssimilateTimed(TransactionGroup group)
    {
        using var _ = AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.group.assimilate");
        return group.Assimilate();
    }

    /// <summary>Where a run stands when something goes wrong, and whether the dimensions survived doing it.</summary>
    sealed class RunStage
    {
        /// <summary>
        /// Starts as "Command", so a failure before the first phase is tagged
        /// AutoDimension.Command.
        /// </summary>
        public string Name { get; set; } = "Command";
        /// <summary>
        /// Set only after writing ends. Execute then reports a later failure as a review failure
        /// and returns Succeeded.
        /// </summary>
        public bool DimensionsKept { get; set; }
        /// <summary>
        /// Ordinal keys. Run adds counts and timings here; they reach completion telemetry only for
        /// keys the payload lacks, and cancel telemetry as a copy.
        /// </summary>
        public Dictionary<string, object?> Facts { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Null until Run sets it. Execute invokes it only for the .NET cancellation.
        /// </summary>
        public Action? RecordCancelled { get; set; }

    }

    /// <summary>
    /// Everything the user asked for, gathered in one place so the run methods below take it as one argument.
    /// It is a reduction of the <see cref="AutoDimensionViewModel"/> answer, not the answer itself: that dialog
    /// dies with Execute, and the same method serving Dynamo must not hold a window.
    /// </summary>
    /// <param name="LinkInstanceId">The picked link's instance id, or null when the host view is measured.</param>
    sealed record RunRequest(
        DimensionElementTypes Types,
        int? PickedCount,
        ICollection<ElementId>? DuctIds,
        ICollection<ElementId>? PipeIds,
        ICollection<ElementId>? PenoIds,
        long? LinkInstanceId,
        int MinimumMm, int MaximumExtensionMm,
        DimensionReferenceChoices ReferenceChoices, DimensionAvoid Avoid);

    /// <summary>
    /// A selection is validated by the <see cref="ISelectionFilter"/> that yields it: a member the
    /// user could not choose never reaches the plan.
    /// </summary>
    sealed class ElementSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Decides each element the pick offers, so the pick can only return elements it accepts.
        /// </summary>
        readonly Func<Element, bool> _allow;
        public ElementSelectionFilter(Func<Element, bool> allow) => _allow = allow;
        public bool AllowElement(Element element) => _allow(element);
        // Only whole elements are picked, never sub-element references.
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
