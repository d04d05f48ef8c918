using Galvoto.Compute.Configuration;
using Galvoto.Revit.UI.AutoTagStartDialog.Stages;

namespace Galvoto.Revit.UI.AutoTagStartDialog
{
    /// <summary>What the Auto-Tag start checks decided.</summary>
    public enum AutoTagPreflightDisposition
    {
        Cancelled,
        RedirectToConfiguration,
        ConfirmedMatchingGalvotoConfig
    }

    /// <summary>
    /// The end of the start checks: cancelled with a message, sent to Configure Auto-Tag, or ready with the
    /// loaded configuration and the Revit window the run's dialogs belong to.
    /// </summary>
    public sealed class AutoTagPreflightOutcome
    {
        private AutoTagPreflightOutcome(
            AutoTagPreflightDisposition disposition,
            string message,
            RuntimeGalvotoSettings? config = null,
            IntPtr revitWindowHandle = default,
            string? blockingPresetName = null)
        {
            Disposition = disposition;
            Message = message;
            Config = config;
            RevitWindowHandle = revitWindowHandle;
            BlockingPresetName = blockingPresetName;
        }

        public AutoTagPreflightDisposition Disposition { get; }

        public string Message { get; }

        public RuntimeGalvotoSettings? Config { get; }

        public IntPtr RevitWindowHandle { get; }

        /// <summary>The preset the project is assigned to, when it was kept although it differs from the active one.</summary>
        public string? BlockingPresetName { get; }

        public static AutoTagPreflightOutcome Cancelled(string message) =>
            new(AutoTagPreflightDisposition.Cancelled, message);

        public static AutoTagPreflightOutcome RedirectToConfiguration(string message) =>
            new(AutoTagPreflightDisposition.RedirectToConfiguration, message);

        public static AutoTagPreflightOutcome Ready(
            RuntimeGalvotoSettings config,
            IntPtr revitWindowHandle,
            string message,
            string? blockingPresetName) =>
            new(AutoTagPreflightDisposition.ConfirmedMatchingGalvotoConfig, message, config, revitWindowHandle, blockingPresetName);
    }

    /// <summary>Runs the Auto-Tag start checks, reporting each stage as it begins.</summary>
    public interface IAutoTagPreflightRunner
    {
        AutoTagPreflightOutcome Run(Action<AutoTagLaunchStage, string> reportProgress);
    }
}

namespace Galvoto.Revit.UI.AutoTagStartDialog.Stages
{
    /// <summary>The Auto-Tag start checks, in the order they run.</summary>
    public enum AutoTagLaunchStage
    {
        CheckingAuthentication,
        CheckingLicense,
        LoadingConfiguration,
        ValidatingPreset,
        RunningHealthChecks,
        CheckingTagFamilies
    }
}
