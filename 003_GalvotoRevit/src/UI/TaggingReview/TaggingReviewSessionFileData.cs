/*
 * Saves a tagging review as indented JSON and restores it for the same document. Serialize returns
 * a string stamped with CurrentSchemaVersion. TryLoadFromFile returns a model only when the file
 * parses, names the expected document path and has that version. Unparsable or other-version files
 * are deleted, while other failures just yield null.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Review;
using Galvoto.Compute.Serialization;

namespace Galvoto.Revit.UI.TaggingReview;

public sealed record TaggingReviewSessionFileData(string DocumentTitle, string DocumentPath, long ViewId, string ViewName, TimeSpan CompletionDuration, [property: JsonRequired] TaggingReviewSummary Summary, [property: JsonRequired] List<TaggingReviewBreakdownRow> BreakdownRows, [property: JsonRequired] List<TaggingReviewEntry> ReviewEntries, Guid? TelemetryEventId = null, TaggingReviewFeedback? Feedback = null) : IJsonOnDeserialized
{
	public const int CurrentSchemaVersion = 7;

	/// <summary>
	/// Serialize and TryLoadFromFile share these options, so names match case-insensitively on read
	/// and the set converter applies both ways.
	/// </summary>
	internal static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true,
		WriteIndented = true,
		Converters = { new ReadOnlySetJsonConverter() }
	};

	public Dictionary<ElementKey, string> ElementUniqueIds { get; init; }

	public Dictionary<long, string> LinkNames { get; init; }

	public Dictionary<long, string> LinkInstanceUniqueIds { get; init; }

	/// <summary>
	/// This is not required in JSON, so a file without the field loads as 0 and fails the version
	/// check.
	/// </summary>
	public int SchemaVersion { get; init; }

	void IJsonOnDeserialized.OnDeserialized()
	{
		// JsonRequired only demands that these properties appear, so an explicit null still gets
		// through. This check turns it into a JsonException, which makes TryLoadFromFile delete
		// the file.
		if (Summary == null || BreakdownRows == null || ReviewEntries == null)
		{
			throw new JsonException("Saved review is missing its summary or row lists.");
		}
	}

	/// <summary>
	/// Lists and dictionaries are copied into new collections before writing. The version is
	/// written as CurrentSchemaVersion, the value the load check wants.
	/// </summary>
	internal static string Serialize(string documentTitle, string documentPath, long viewId, string viewName, TaggingReviewModel model)
	{
		return JsonSerializer.Serialize(new TaggingReviewSessionFileData(documentTitle, documentPath, viewId, viewName, model.CompletionDuration, model.Summary, new List<TaggingReviewBreakdownRow>(model.BreakdownRows), new List<TaggingReviewEntry>(model.ReviewEntries), model.TelemetryEventId, model.Feedback)
		{
			ElementUniqueIds = model.ElementUniqueIds.ToDictionary((KeyValuePair<ElementKey, string> entry) => entry.Key, (KeyValuePair<ElementKey, string> entry) => entry.Value),
			LinkNames = model.LinkNames.ToDictionary((KeyValuePair<long, string> entry) => entry.Key, (KeyValuePair<long, string> entry) => entry.Value),
			LinkInstanceUniqueIds = model.LinkInstanceUniqueIds.ToDictionary((KeyValuePair<long, string> entry) => entry.Key, (KeyValuePair<long, string> entry) => entry.Value),
			SchemaVersion = CurrentSchemaVersion
		}, SerializerOptions);
	}

	internal static TaggingReviewModel? TryLoadFromFile(string filePath, string expectedDocumentPath)
	{
		try
		{
			if (filePath == null || !File.Exists(filePath))
			{
				return null;
			}
			TaggingReviewSessionFileData taggingReviewSessionFileData = JsonSerializer.Deserialize<TaggingReviewSessionFileData>(File.ReadAllText(filePath), SerializerOptions);
			// The comparison is ordinal and ignores case. A file for another document returns null
			// but stays on disk.
			if (taggingReviewSessionFileData == null || !string.Equals(taggingReviewSessionFileData.DocumentPath, expectedDocumentPath, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			// Any other version, such as 6 or a missing field read as 0, deletes the file.
			if (taggingReviewSessionFileData.SchemaVersion != CurrentSchemaVersion)
			{
				TryDeleteStaleFile(filePath);
				return null;
			}
			return new TaggingReviewModel(taggingReviewSessionFileData.CompletionDuration, taggingReviewSessionFileData.Summary, taggingReviewSessionFileData.BreakdownRows, taggingReviewSessionFileData.ReviewEntries, taggingReviewSessionFileData.TelemetryEventId, taggingReviewSessionFileData.Feedback)
			{
				ElementUniqueIds = taggingReviewSessionFileData.ElementUniqueIds ?? new Dictionary<ElementKey, string>(),
				LinkNames = taggingReviewSessionFileData.LinkNames ?? new Dictionary<long, string>(),
				LinkInstanceUniqueIds = taggingReviewSessionFileData.LinkInstanceUniqueIds ?? new Dictionary<long, string>()
			};
		}
		catch (JsonException)
		{
			TryDeleteStaleFile(filePath);
			return null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static void TryDeleteStaleFile(string filePath)
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			return;
		}
		try
		{
			// Deletion errors are swallowed, so a failed cleanup never turns a null result into an
			// exception.
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}
		catch (Exception)
		{
		}
	}
}
