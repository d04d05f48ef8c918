using System;
using System.IO;

using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Revit.Configuration;

/* GenerationErrorMessage turns an exception from generating a config into the one
   sentence the user is shown. It never names a contact channel or a phone number. */
namespace Galvoto.Revit.UI.ConfigEditor;

internal static class GenerationErrorMessage
{
    private const string ServiceUnavailable =
        "Galvoto's generation service is temporarily unavailable. No changes were made to your config. Try again in a few minutes.";

    private const string TimedOut =
        "Generation took too long and was stopped. Try again, or run it on a view with fewer elements.";

    private const string Unreachable =
        "Galvoto could not reach its service. Check your internet connection and try again.";

    private const string OutOfSync =
        "This plugin version is out of sync with Galvoto's service. Update the plugin and try again.";

    private const string Busy =
        "Galvoto's generation service is busy right now. No changes were made to your config. Try again in a few minutes.";

    /* The engine ran but gave back nothing usable: a blocked result or no result
       at all. */
    private const string NoUsableResult =
        "Galvoto's generation service could not produce a usable result for this view. No changes were made to your config. Try again, and contact support if it keeps happening.";

    /// <summary>
    /// The only message that tells the user retrying will not help; it is used for the UNAVAILABLE
    /// code.
    /// </summary>
    private const string NotConfigured =
        "Galvoto's generation service is not available. Contact support — retrying will not help.";

    private const string SignInRequired =
        "Your Galvoto session ended before generation could finish. Sign in and try again.";

    private const string FilesUnreadable =
        "Galvoto could not read the files it needs to generate a config. Close anything using them and try again.";

    private const string FilesNotPermitted =
        "Galvoto is not allowed to read or write the files it needs. Check the permissions on the Galvoto folder and try again.";

    private const string Unexpected =
        "Config generation stopped on an unexpected error. Try again, and use Found a bug? if it keeps failing.";

    /// <summary>
    /// The first matching arm wins, so a derived exception type has to stay above any base type it
    /// derives from. Anything unlisted gets the generic Unexpected text, with no exception detail
    /// shown.
    /// </summary>
    public static string FromException(Exception exception) => exception switch
    {
        CascadeAnswerProtocolException => OutOfSync,

        // The session ended while generation ran: this names the cause.
        SessionEndedException => SignInRequired,

        // These mean Galvoto itself could not read or write a file: generation
        // cannot produce the config at all. Named separately so "we could not
        // reach our service" is never blamed for a local file problem.
        UnauthorizedAccessException => FilesNotPermitted,
        IOException => FilesUnreadable,
        GalvotoApiException apiError => FromApiException(apiError),
        _ => Unexpected
    };

    /// <summary>
    /// Known error codes map to fixed sentences. An unknown code falls back to the service's own
    /// message after a fixed prefix, so a new code still tells the user something.
    /// </summary>
    private static string FromApiException(GalvotoApiException exception)
    {
        // No HTTP status means the request never got an answer: DNS, a dropped
        // connection, or a timeout waiting for the first byte.
        if (exception.StatusCode is null)
        {
            return Unreachable;
        }

        /* VALIDATION_ERROR means this plugin sent something the service refused
           to even try, so the advice is to update the plugin. */
        return exception.ErrorCode switch
        {
            "TAG_MAPPING_GENERATION_TIMEOUT" => TimedOut,
            "TAG_MAPPING_GENERATION_ERROR" => ServiceUnavailable,
            "TAG_MAPPING_GENERATION_BUSY" => Busy,
            "TAG_MAPPING_GENERATION_BLOCKED" or "TAG_MAPPING_GENERATION_NO_RESULT" => NoUsableResult,
            "TAG_MAPPING_GENERATION_UNAVAILABLE" => NotConfigured,
            "VALIDATION_ERROR" => OutOfSync,
            _ => "Config generation failed. " + exception.Message
        };
    }

    /* The generated draft is already in the editor and stays there, so a save
       failure tells the user the work is not lost instead of leaving them
       unsure whether the generation they waited for still exists. */
    public static string FromSaveFailure(Exception exception) =>
        "The config was generated but could not be saved. " + FileFailureSummary(exception)
        + " The draft is open in the editor — save it manually, or use Found a bug? if it keeps failing.";

    /* Unlike the save failure above, the reason sits in the middle of the
       sentence, so it carries no period of its own. */
    public static string FromRenameFailure(Exception exception) =>
        "Could not rename it after the project: " + RenameFailureSummary(exception) + ", so it keeps this name.";

    /// <summary>
    /// Each summary is a full sentence ending in a period, because FromSaveFailure places it
    /// between two other sentences.
    /// </summary>
    private static string FileFailureSummary(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "Galvoto is not allowed to write the preset file.",
        IOException => "The preset file could not be written.",
        _ => "The preset file could not be saved."
    };

    /// <summary>
    /// Lowercase starts fit the colon before them; only the summary that opens with the product
    /// name is capitalised.
    /// </summary>
    private static string RenameFailureSummary(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "Galvoto is not allowed to rename the preset file",
        IOException => "the preset file could not be renamed",
        _ => "the preset could not be renamed"
    };
}
