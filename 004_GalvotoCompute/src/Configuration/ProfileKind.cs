namespace Galvoto.Compute.Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Describes one kind of named profile: the profiles that ship with the product, the fallback, how a
/// stored profile is parsed and written, and the global settings field that holds the active one.
/// </summary>
public sealed class ProfileKind<TProfile> where TProfile : class, INamedProfile {
  /// <summary>The lower-case noun used in messages.</summary>
  public required string Noun { get; init; }
  /// <summary>The display title, derived from <see cref="Noun"/>.</summary>
  public string Title => char.ToUpperInvariant(this.Noun[0]) + this.Noun.Substring(1);
  /// <summary>The profiles that ship with GalvoTo.</summary>
  public required IReadOnlyList<TProfile> Shipped { get; init; }
  /// <summary>The fallback when no active profile can be resolved.</summary>
  public required TProfile Default { get; init; }
  /// <summary>Parses a stored profile.</summary>
  public required Func<string, string, TProfile> Parse { get; init; }
  /// <summary>Writes a profile as a document.</summary>
  public required Func<TProfile, object> ToDocument { get; init; }
  /// <summary>The name of the active profile held by the global settings.</summary>
  public required Func<GlobalGalvotoSettings, string> GetActiveName { get; init; }
  /// <summary>Sets the active profile name held by the global settings.</summary>
  public required Action<GlobalGalvotoSettings, string> SetActiveName { get; init; }

  /// <summary>Shipped profiles that changed their name map their former name here, so a setting that still carries the old one resolves to the profile the user had.</summary>
  public IReadOnlyDictionary<string, string> FormerShippedNames { get; init; } = new Dictionary<string, string>();

  /// <summary>The shipped profile with the given name, or null.</summary>
  public TProfile? FindShipped(string name) {
    // A former name is mapped once, and the result is not mapped again. The former-name match uses
    // the supplied dictionary's comparer, but the shipped-name match below ignores case.
    var resolvedName = this.FormerShippedNames.TryGetValue(name, out var renamedTo) ? renamedTo : name;
    // If two shipped profiles differ only in case, the first one in Shipped wins.
    return this.Shipped.FirstOrDefault(profile => string.Equals(profile.Name, resolvedName, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>True when the name belongs to a shipped profile. Those names are reserved.</summary>
  public bool IsShippedName(string name) => this.FindShipped(name) is not null;

  /// <summary>A user profile cannot use a name longer than <see cref="ProfileKinds.MaxNameLength"/>.</summary>
  public void ThrowIfNameTooLong(string name) {
    // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane counts
    // as two. A name of exactly MaxNameLength is allowed.
    if (name.Length > ProfileKinds.MaxNameLength) {
      throw new InvalidOperationException($"A profile name can have at most {ProfileKinds.MaxNameLength} characters. This one has {name.Length}.");
    }
  }

  /// <summary>
  /// Resolves the active profile. A shipped profile resolves without touching storage. A profile that
  /// cannot be loaded falls back to <see cref="Default"/> with an explanation, as does a global
  /// settings file that could not be read.
  /// </summary>
  public (TProfile Profile, string? LoadError) ResolveActive(GlobalGalvotoSettings settings, string? globalSettingsLoadError, IProfileStore<TProfile> store) {
    // This is checked first because the settings object may not hold the real active name when the
    // file could not be read, so its name is not used.
    if (globalSettingsLoadError is not null) {
      return (this.Default, $"The global settings file could not be read, so the active {this.Noun} is unknown.");
    }

    var name = this.GetActiveName(settings);
    // An empty or blank name means none was chosen, which is not an error, so Default comes back
    // without a message.
    if (string.IsNullOrWhiteSpace(name)) {
      return (this.Default, null);
    }

    // Shipped names are matched before storage, so a stored profile with a reserved name is never
    // loaded here.
    var shipped = this.FindShipped(name);
    if (shipped is not null) {
      return (shipped, null);
    }

    // Only InvalidOperationException, IOException and UnauthorizedAccessException fall back to
    // Default with their message. Any other exception reaches the caller.
    try {
      return (store.Load(name), null);
    } catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException) {
      return (this.Default, exception.Message);
    }
  }
}

/// <summary>The server-owned profile kinds.</summary>
public static class ProfileKinds {
  /// <summary>
  /// This limit is counted in string.Length units and is shared by every profile kind.
  /// </summary>
  public const int MaxNameLength = 60;

  public static ProfileKind<TagOrientationProfile> TagOrientation { get; } = new() {
    Noun = "tag orientation profile",
    Shipped = TagOrientationProfile.Shipped,
    Default = TagOrientationProfile.AllDefault,
    Parse = TagOrientationProfile.Parse,
    ToDocument = profile => profile.ToDocument(),
    GetActiveName = settings => settings.ActiveTagOrientationProfile,
    SetActiveName = (settings, name) => settings.ActiveTagOrientationProfile = name
  };

  public static ProfileKind<DuctInsideLayoutProfile> DuctInsideLayout { get; } = new() {
    Noun = "duct-inside layout profile",
    Shipped = DuctInsideLayoutProfile.Shipped,
    Default = DuctInsideLayoutProfile.Default1,
    Parse = DuctInsideLayoutProfile.Parse,
    ToDocument = profile => profile.ToDocument(),
    GetActiveName = settings => settings.ActiveDuctInsideLayoutProfile,
    SetActiveName = (settings, name) => settings.ActiveDuctInsideLayoutProfile = name
  };

  public static ProfileKind<DuctTagRulesProfile> DuctTagRules { get; } = new() {
    Noun = "duct tag rules profile",
    Shipped = DuctTagRulesProfile.Shipped,
    Default = DuctTagRulesProfile.GalvotoDefault,
    Parse = DuctTagRulesProfile.Parse,
    ToDocument = profile => profile.ToDocument(),
    GetActiveName = settings => settings.ActiveDuctTagRulesProfile,
    SetActiveName = (settings, name) => settings.ActiveDuctTagRulesProfile = name
  };

  /// <summary>
  /// This is the only kind here with former shipped names. The other kinds keep the empty default
  /// map.
  /// </summary>
  public static ProfileKind<SecondaryGroupLayoutProfile> SecondaryGroupLayout { get; } = new() {
    Noun = "duct-outside layout profile",
    Shipped = SecondaryGroupLayoutProfile.Shipped,
    Default = SecondaryGroupLayoutProfile.Default1,
    Parse = SecondaryGroupLayoutProfile.Parse,
    ToDocument = profile => profile.ToDocument(),
    GetActiveName = settings => settings.ActiveSecondaryGroupLayout,
    SetActiveName = (settings, name) => settings.ActiveSecondaryGroupLayout = name,
    FormerShippedNames = SecondaryGroupLayoutProfile.FormerShippedNames
  };
}
