using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.MappingCascade;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Runs the Startup Booster cascade end to end: decides locally, asks the
/// model for the remaining rows in bounded batches, verifies the answers, and
/// assembles a generated config.
///
/// This class does Revit work and network work and holds no state. It reports
/// progress only through the live-progress recorder. There is no window here.
/// </summary>
public sealed class StartupBoosterConfigGenerator
{
    private const string CascadeAnswersPath = "api/v1/tag-mapping/cascade-answers";
    /// <summary>
    /// With at most 20 questions per batch, 47 questions make 3 batches (20, 20, 7).
    /// </summary>
    private const int MaxQuestionsPerBatch = 20;
    /// <summary>
    /// At most 5 batch requests are in flight at once. In a 12-batch run, later batches wait on the
    /// gate until earlier ones finish.
    /// </summary>
    private const int MaxConcurrentBatches = 5;

    private readonly IGalvotoApiClient _apiClient;
    private readonly IAuthSessionManager _sessionManager;
    private readonly IProjectTagTypeReader _projectTagTypeReader;
    private readonly IRevitContextAccessor _contextAccessor;
    private readonly CascadeEvidenceReader _evidenceReader;

    public StartupBoosterConfigGenerator(
        IGalvotoApiClient apiClient,
        IAuthSessionManager sessionManager,
        IProjectTagTypeReader projectTagTypeReader,
        IRevitContextAccessor contextAccessor)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _projectTagTypeReader = projectTagTypeReader ?? throw new ArgumentNullException(nameof(projectTagTypeReader));
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
        // This reader is built here, not injected, so it shares the same tag-type reader and Revit
        // context.
        _evidenceReader = new CascadeEvidenceReader(_projectTagTypeReader, _contextAccessor);
    }

    /// <summary>
    /// Whether the active view holds anything for the target groups at all.
    /// The caller checks this before opening the progress window, so a run that
    /// has nothing to do gets no window.
    /// </summary>
    public bool HasMappableElementsInActiveView(IReadOnlyList<ElementGroup> targetGroups)
    {
        if (targetGroups == null) throw new ArgumentNullException(nameof(targetGroups));
        return _evidenceReader.HasAnyTargetElements(targetGroups);
    }

    public CascadeEvidenceReader.Result ReadEvidence(
        IReadOnlyList<ElementGroup> targetGroups,
        CancellationToken cancellationToken = default)
    {
        if (targetGroups == null) throw new ArgumentNullException(nameof(targetGroups));
        return _evidenceReader.Read(targetGroups, cancellationToken);
    }

    /// <summary>
    /// Finishes a run that already has local evidence read. The evidence must
    /// not be read before the progress window is open - the reads are the part
    /// the window exists to make visible, so reading first would hide them
    /// behind a window that has nothing yet to show.
    /// </summary>
    public async Task<StartupBoosterGenerationResult> CompleteAsync(
        CascadeEvidenceReader.Result local,
        CancellationToken cancellationToken = default)
    {
        if (local == null) throw new ArgumentNullException(nameof(local));
        var evidence = local.Evidence;

        // ----- Local decisions: no network, no API key -------------------
        StartupBoosterLiveProgress.OnPhaseBegin(StartupBoosterStage.ResolvingLocally, stepsTotal: 1);
        StartupBoosterLiveProgress.BeginPhaseStep(0, 1, "Resolving mappings locally");
        // The residual holds exactly the questions local rules could not answer. Only it is ever
        // sent to the model.
        var (localResolution, residual) = new MappingCascade().ResolveLocally(evidence);
        StartupBoosterLiveProgress.ReportUnitDone();

        // Evidence notes come first, then local notes. The model phase appends to this same list,
        // and it is returned with the result.
        var notes = local.Notes.Concat(localResolution.Notes).ToList();

        // ----- Model decisions: only when something is left over ---------
        // A project can be entirely decided locally. The cheapest answer to a
        // model call is not making one: no key, no session, no network.
        CascadeResolution resolution;
        if (HasQuestions(residual))
        {
            // Step 0 connects, step 1 is the first model pass, and step 2 is the follow-up pass,
            // which only runs when new binding questions appear.
            StartupBoosterLiveProgress.OnPhaseBegin(
                StartupBoosterStage.ClassifyingWithModel,
                stepsTotal: 3);
            StartupBoosterLiveProgress.BeginPhaseStep(0, 1, "Connecting to Galvoto");
            var accessToken = await _sessionManager.GetAccessTokenAsync(cancellationToken)
                .ConfigureAwait(false);

            // A blank token ends the run here, before any batch is sent.
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new SessionEndedException();
            StartupBoosterLiveProgress.ReportUnitDone();

            resolution = await CompleteWithModelAsync(
                evidence,
                localResolution,
                residual,
                local.ActiveViewName,
                notes,
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            resolution = SkipModel(localResolution, notes);
        }

        // ----- Assemble: config assembly and structural validation -------
        StartupBoosterLiveProgress.OnPhaseBegin(StartupBoosterStage.Assembling, stepsTotal: 5);
        StartupBoosterLiveProgress.BeginPhaseStep(0, 1, "Assembling generated config");
        var generatedConfig = new CascadeConfigurationBuilder().Build(resolution);

        // Nothing to save: every row came back blank. Return rather than writing an
        // empty preset over the user's existing config.
        if (generatedConfig.Groups.Count == 0)
        {
            StartupBoosterLiveProgress.ReportUnitDone();
            // The preset name is still returned with a null config, so callers must handle a null
            // config.
            return new StartupBoosterGenerationResult(
                ResolvePresetName(local.ActiveViewName),
                null,
                resolution,
                notes);
        }

        // This is validated against ProjectFacts.Unknown, not facts from the open project.
        var report = ConfigValidator.Validate(generatedConfig, ProjectFacts.Unknown);
        if (report.HasBlocking)
        {
            // A config that fails validation is not offered to the user. A
            // config with warnings still saves.
            var problems = string.Join(
                "; ",
                report.All
                    .Where(d => d.Severity == ValidationSeverity.Error)
                    .Select(d => d.ToLogString()));
            throw new InvalidOperationException(
                $"GenerateStartupBoosterConfig: generated config failed structural validation — {problems}");
        }
        StartupBoosterLiveProgress.ReportUnitDone();

        return new StartupBoosterGenerationResult(
            ResolvePresetName(local.ActiveViewName),
            generatedConfig,
            resolution,
            notes);
    }

    private async Task<CascadeResolution> CompleteWithModelAsync(
        LocalEvidence evidence,
        CascadeResolution localResolution,
        CascadeResidual residual,
        string activeViewName,
        List<string> notes,
        CancellationToken cancellationToken)
    {
        // Sends one residual to the model in bounded batches and gathers the
        // answers in request order.
        async Task<RungThreeAnswers> AskModelAsync(
            CascadeResidual requestedResidual, int progressStep, string progressName)
        {
            // Batching happens per call, so the follow-up pass gets its own batches under the same
            // limits.
            var batches = CascadeAnswerRequest
                .From(activeViewName, requestedResidual)
                .Batch(MaxQuestionsPerBatch);

            // One tick per batch, so the bar fills as answers arrive rather than
            // sitting at zero for the whole model call.
            StartupBoosterLiveProgress.BeginPhaseStep(progressStep, batches.Count, progressName);

            // The gate and linked source are disposed when this method returns. That is why a
            // failure waits for every batch before rethrowing.
            using var gate = new SemaphoreSlim(MaxConcurrentBatches);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            async Task<(RungThreeAnswers Answers, string? Note)> RunBatchAsync(
                CascadeAnswerRequest batch, int batchNumber, CancellationToken batchToken)
            {
                // This wait sits outside the try, so a batch cancelled while waiting never
                // releases a slot it did not take.
                await gate.WaitAsync(batchToken).ConfigureAwait(false);
                try
                {
                    var response = await _sessionManager
                        .ExecuteAuthorizedAsync(
                            accessToken => _apiClient.PostAsync<CascadeAnswerRequest, CascadeAnswerResponse>(
                                CascadeAnswersPath,
                                batch,
                                accessToken,
                                batchToken),
                            batchToken)
                        .ConfigureAwait(false);

                    // Conversion is given the batch so that answers are read against this batch's
                    // questions.
                    var converted = response.ToRungThreeAnswers(batch);
                    var received = converted.ElementAnswers.Count
                        + converted.TagContentAnswers.Count
                        + converted.TagBindingAnswers.Count;

                    // The endpoint's result is not guaranteed a full reply. A
                    // shortfall is not an error - every row missing here simply
                    // stays unresolved. It is reported, because a user who lost
                    // rows deserves to know why.
                    string? note = received < batch.QuestionCount
                        ? $"Galvoto's question service returned no result for {batch.QuestionCount - received} " +
                          "row(s) in one batch. Those rows remain unresolved and are excluded from the generated config."
                        : null;

                    // This ticks only on success. A failed batch leaves the bar short.
                    StartupBoosterLiveProgress.ReportUnitDone();
                    return (converted, note);
                }
                catch (Exception exception) when (exception is GalvotoApiException
                                                    or CascadeAnswerProtocolException)
                {
                    throw;
                }
                finally
                {
                    gate.Release();
                }
            }

            // Each batch becomes its own task; the gate above is what stops all of
            // them issuing calls at once.
            var batchTasks = new Task<(RungThreeAnswers Answers, string? Note)>[batches.Count];
            // All tasks start here. Starting them does not bypass the gate, which is taken inside
            // each task.
            for (var index = 0; index < batches.Count; index++)
            {
                var batch = batches[index];
                var batchNumber = index + 1;
                batchTasks[index] = RunBatchAsync(batch, batchNumber, linked.Token);
            }

            var elementAnswers = new List<ElementAnswer>();
            var contentAnswers = new List<TagContentAnswer>();
            var bindingAnswers = new List<TagBindingAnswer>();

            try
            {
                // WhenAll yields results in array order, so answers stay in request order whatever
                // order batches finish in. Notes are added here, after all batches finish, so the
                // shared list is never touched concurrently.
                foreach (var (answers, note) in await Task.WhenAll(batchTasks).ConfigureAwait(false))
                {
                    elementAnswers.AddRange(answers.ElementAnswers);
                    contentAnswers.AddRange(answers.TagContentAnswers);
                    bindingAnswers.AddRange(answers.TagBindingAnswers);
                    if (note is not null) notes.Add(note);
                }
            }
            catch (Exception)
            {
                // A fault from one batch cancels the rest, and every batch is
                // awaited before the first fault is rethrown, so no task is still
                // running when the gate is disposed.
                linked.Cancel();
                try
                {
                    await Task.WhenAll(batchTasks).ConfigureAwait(false);
                }
                catch
                {
                    // The remaining faults are consequences of the first one.
                }
                throw;
            }

            return new RungThreeAnswers(elementAnswers, contentAnswers, bindingAnswers);
        }

        // One verifier serves both passes.
        var verifier = new RungThreeAnswerVerifier();
        var answers = await AskModelAsync(residual, 1, "Classifying unresolved mappings")
            .ConfigureAwait(false);

        // ----- Verify ---------------------------------------------------
        // The endpoint is an opaque function, so its answers are checked before
        // anything is saved.
        var verified = verifier.Verify(residual, localResolution, answers);

        var cascade = new MappingCascade();
        var completed = cascade.Complete(localResolution, verified);

        // Rebuilding uses the original binding questions, so newly classified elements can yield
        // local bindings or new questions.
        var (rebuilt, followUpResidual) = cascade
            .RebuildBindingResidual(evidence, completed, residual.TagBindingQuestions);

        // Rejections are gathered across both passes so the second pass does
        // not hide why first-pass rows were refused.
        var allRejections = verified.Rejections.ToList();

        // This counts bindings the rebuild added locally. For example, 8 bindings before and 11
        // after gives 3.
        var bindingRowsSent = rebuilt.TagBindings.Count - completed.TagBindings.Count;
        if (bindingRowsSent > 0)
        {
            notes.Add(
                $"The second binding pass added {bindingRowsSent} local tag binding(s) for " +
                "rows the first pass left open.");
        }

        // There is only one follow-up pass. Questions raised by its answers are not asked again
        // and stay unresolved.
        if (followUpResidual.TagBindingQuestions.Count > 0)
        {
            notes.Add(
                $"The first model pass classified {verified.AcceptedElementAnswers.Count} element row(s) " +
                $"that exposed {followUpResidual.TagBindingQuestions.Count} new tag-binding question(s); " +
                "those rows were sent in a second bounded pass.");

            // Bounded: one extra batched call for the rows the first pass could
            // not describe, the same cap and the same concurrency as the first.
            var followUpAnswers = await AskModelAsync(followUpResidual, 2, "Binding newly classified elements")
                .ConfigureAwait(false);

            // The second pass is verified against the rebuilt resolution, not the first local one.
            var secondVerified = verifier.Verify(
                followUpResidual,
                rebuilt,
                followUpAnswers);

            allRejections.AddRange(secondVerified.Rejections);

            // The second merge starts from the rebuilt resolution so the bindings added locally
            // are kept.
            completed = cascade.Complete(rebuilt, secondVerified);
        }
        else
        {
            completed = rebuilt;
        }

        // This total covers rejections from both passes.
        if (allRejections.Count > 0)
        {
            notes.Add(
                $"{allRejections.Count} model answer(s) were refused and their rows remain unresolved. " +
                "A refused answer is kept in the log rather than silently dropped.");
        }

        return completed;
    }

    private static CascadeResolution SkipModel(
        CascadeResolution localResolution,
        List<string> notes)
    {
        notes.Add("Every row was decided locally, so no model call was made.");
        return localResolution;
    }

    /// <summary>
    /// The model is needed if any of the three question lists is non-empty.
    /// </summary>
    private static bool HasQuestions(CascadeResidual residual)
        => residual.ElementQuestions.Count > 0
           || residual.TagContentQuestions.Count > 0
           || residual.TagBindingQuestions.Count > 0;

    /// <summary>
    /// The preset name is the active view name.
    /// </summary>
    private static string ResolvePresetName(string activeViewName)
    {
        return activeViewName;
    }
}
