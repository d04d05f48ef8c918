namespace Galvoto.Compute.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A volatile <see cref="IProfileStore{TProfile}"/> that keeps profiles in a dictionary, for hosts
/// that want the profile surface without a filesystem. Names compare case-insensitively.
/// </summary>
/// <remarks>
/// Everything is lost with the instance. <see cref="Save"/> stores the instance it receives, so hand
/// it a detached copy if the caller might still mutate it afterwards.
/// </remarks>
internal sealed class InMemoryProfileStore<TProfile> : IProfileStore<TProfile> where TProfile : class, INamedProfile {
  private readonly ProfileKind<TProfile> _kind;
  private readonly object _syncRoot = new();
  /// <summary>
  /// Keys ignore case. Writing through the indexer to an existing key keeps the key's first
  /// spelling, so ListNames shows each name as first saved.
  /// </summary>
  private readonly Dictionary<string, TProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);

  public InMemoryProfileStore(ProfileKind<TProfile> kind) {
    this._kind = kind ?? throw new ArgumentNullException(nameof(kind));
  }

  public IReadOnlyList<string> ListNames() {
    lock (this._syncRoot) {
      // The keys are copied while the lock is held, so callers enumerate a snapshot.
      return [.. this._profiles.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)];
    }
  }

  public TProfile Load(string name) {
    lock (this._syncRoot) {
      if (!this._profiles.TryGetValue(name, out var profile)) {
        throw new InvalidOperationException(this._kind.Title + " '" + name + "' does not exist.");
      }
      // This returns the stored instance, not a copy, so later loads show any changes the caller
      // makes to it.
      return profile;
    }
  }

  public void Save(TProfile profile) {
    Guard.ThrowIfNull(profile, nameof(profile));
    // These checks run outside the lock because they only read the kind. A reserved name is
    // rejected before its length is checked.
    if (this._kind.IsShippedName(profile.Name)) {
      throw new InvalidOperationException("'" + profile.Name + "' is a GalvoTo profile and cannot be saved over.");
    }
    this._kind.ThrowIfNameTooLong(profile.Name);
    lock (this._syncRoot) {
      this._profiles[profile.Name] = profile;
    }
  }

  public void Delete(string name) {
    Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));
    if (this._kind.IsShippedName(name)) {
      throw new InvalidOperationException("'" + name + "' is a GalvoTo profile and cannot be deleted.");
    }
    lock (this._syncRoot) {
      // Removing a name that is not stored does nothing.
      _ = this._profiles.Remove(name);
    }
  }
}
