using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Galvoto.Compute.Configuration
{
    /// <summary>
    /// The tags given to a duct where a value changes (`ValueChange`) and where its direction
    /// changes (`DirectionChange`).
    /// </summary>
    public sealed record DuctContentTagRule(
        DuctChangeTags ValueChange,
        DuctChangeTags DirectionChange);

    /// <summary>
    /// A profile cannot be changed after it is built, and its constructor is private. Every
    /// instance therefore comes from Create or CreateShipped, so it has passed Validate.
    /// </summary>
    public sealed class DuctInsideLayoutProfile : INamedProfile
    {
        public const string Default1Name = "Default 1";
        public const string Default2Name = "Default 2";

        /// <summary>
        /// Static initializers run in the order they are written. This table must stay above
        /// Default1 and Default2, because the Validate call in CreateShipped reads it while those
        /// two are being built. Validate also uses its keys to reject spot values outside the nine
        /// named ones.
        /// </summary>
        private static readonly IReadOnlyDictionary<DuctInsideSpot, string> SpotNames =
            new Dictionary<DuctInsideSpot, string>
            {
                [DuctInsideSpot.TopLeft] = "top-left",
                [DuctInsideSpot.TopCenter] = "top-center",
                [DuctInsideSpot.TopRight] = "top-right",
                [DuctInsideSpot.MiddleLeft] = "middle-left",
                [DuctInsideSpot.Center] = "center",
                [DuctInsideSpot.MiddleRight] = "middle-right",
                [DuctInsideSpot.BottomLeft] = "bottom-left",
                [DuctInsideSpot.BottomCenter] = "bottom-center",
                [DuctInsideSpot.BottomRight] = "bottom-right",
            };

        /// <summary>
        /// These values are also the JSON keys of placements made next to another role. ParseRule
        /// decides whether a key is a placement by looking for it among these values, and Entry
        /// writes the key back from here.
        /// </summary>
        private static readonly IReadOnlyDictionary<DuctInsideRelation, string> RelationNames =
            new Dictionary<DuctInsideRelation, string>
            {
                [DuctInsideRelation.RightOf] = "rightOf",
                [DuctInsideRelation.LeftOf] = "leftOf",
                [DuctInsideRelation.Above] = "above",
                [DuctInsideRelation.Below] = "below",
            };

        /// <summary>
        /// The first shipped layout: the size at the top left, the length at the bottom right,
        /// the elevation below the size, the insulation or lining right of the size, the system
        /// right of the insulation or lining, and the number at the bottom left.
        /// </summary>
        public static DuctInsideLayoutProfile Default1 { get; } = CreateShipped(
            Default1Name,
            [
                new DuctInsideRule.At(DuctInsideLayoutRole.Size, DuctInsideSpot.TopLeft),
                new DuctInsideRule.At(DuctInsideLayoutRole.Length, DuctInsideSpot.BottomRight),
                new DuctInsideRule.Beside(DuctInsideLayoutRole.Elevation, DuctInsideRelation.Below, DuctInsideLayoutRole.Size),
                new DuctInsideRule.Beside(DuctInsideLayoutRole.InsulationOrLining, DuctInsideRelation.RightOf, DuctInsideLayoutRole.Size),
                new DuctInsideRule.Beside(DuctInsideLayoutRole.System, DuctInsideRelation.RightOf, DuctInsideLayoutRole.InsulationOrLining),
                new DuctInsideRule.At(DuctInsideLayoutRole.Number, DuctInsideSpot.BottomLeft),
            ]);

        /// <summary>
        /// The second shipped layout: the number at the middle left with the size and then the
        /// elevation to its right, the insulation or lining at the top right, the system at the
        /// bottom left, and the length at the bottom right.
        /// </summary>
        public static DuctInsideLayoutProfile Default2 { get; } = CreateShipped(
            Default2Name,
            [
                new DuctInsideRule.At(DuctInsideLayoutRole.Number, DuctInsideSpot.MiddleLeft),
                new DuctInsideRule.Beside(DuctInsideLayoutRole.Size, DuctInsideRelation.RightOf, DuctInsideLayoutRole.Number),
                new DuctInsideRule.Beside(DuctInsideLayoutRole.Elevation, DuctInsideRelation.RightOf, DuctInsideLayoutRole.Size),
                new DuctInsideRule.At(DuctInsideLayoutRole.InsulationOrLining, DuctInsideSpot.TopRight),
                new DuctInsideRule.At(DuctInsideLayoutRole.System, DuctInsideSpot.BottomLeft),
                new DuctInsideRule.At(DuctInsideLayoutRole.Length, DuctInsideSpot.BottomRight),
            ]);

        public string Name { get; }
        /// <summary>
        /// This is true only for the two profiles built by CreateShipped. Create always sets it to
        /// false, and so does Parse, which goes through Create.
        /// </summary>
        public bool IsShipped { get; }
        /// <summary>
        /// Rules keep their input order. A rule may name a role whose rule comes later in the list.
        /// </summary>
        public IReadOnlyList<DuctInsideRule> Rules { get; }

        private DuctInsideLayoutProfile(
            string name,
            bool isShipped,
            IReadOnlyList<DuctInsideRule> rules)
        {
            Name = name;
            IsShipped = isShipped;
            Rules = rules;
        }

        public static DuctInsideLayoutProfile Create(string name, IEnumerable<DuctInsideRule> rules)
        {
            Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));

            // The input is copied into a list once, so Validate and the new profile see the same
            // rules even if the source sequence would yield different items when read again.
            var list = rules.ToList();
            Validate(name, list);

            return new DuctInsideLayoutProfile(name, isShipped: false, list);
        }

        public static DuctInsideLayoutProfile Parse(string name, string json)
        {
            Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));

            var rules = new List<DuctInsideRule>();

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("roles", out var roles)
                    || roles.ValueKind != JsonValueKind.Array)
                    throw Error(name, "expected an object with a 'roles' list.");

                // JsonDocument keeps duplicate property names. TryGetProperty alone would not
                // reveal a second 'roles', so this count rejects it.
                if (root.EnumerateObject().Count(property => property.Name == "roles") > 1)
                    throw Error(name, "'roles' is given more than once.");

                // Any top-level key other than 'roles' is rejected rather than ignored.
                foreach (var property in root.EnumerateObject())
                {
                    if (property.Name != "roles")
                        throw Error(name, $"unknown setting '{property.Name}'.");
                }

                foreach (var entry in roles.EnumerateArray())
                    rules.Add(ParseRule(name, entry));
            }
            catch (JsonException inner)
            {
                throw Error(name, "the file is not valid JSON.", inner);
            }

            // The checks that involve several rules happen in Create. For example, '{"roles": []}'
            // parses without error and then fails in Validate as an empty list.
            return Create(name, rules);
        }

        /// <summary>
        /// The result has the same shape that Parse accepts. For example, Beside(Elevation, Below,
        /// Size) becomes {"role": "Elevation", "below": "Size"}.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, string>>> ToDocument()
        {
            var roles = Rules
                .Select(Entry)
                .ToList();

            return new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.Ordinal)
            {
                ["roles"] = roles
            };
        }

        /// <summary>
        /// The dictionary lookups cannot miss here, because Validate has already rejected any spot
        /// or relation value that is not in the tables.
        /// </summary>
        private static Dictionary<string, string> Entry(DuctInsideRule rule)
        {
            switch (rule)
            {
                case DuctInsideRule.At at:
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["role"] = at.Role.ToString(),
                        ["at"] = SpotNames[at.Spot]
                    };
                case DuctInsideRule.Beside beside:
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["role"] = beside.Role.ToString(),
                        [RelationNames[beside.Relation]] = beside.Other.ToString()
                    };
                default:
                    throw new InvalidOperationException($"Unhandled duct-inside rule {rule.GetType().Name}.");
            }
        }

        private static DuctInsideLayoutProfile CreateShipped(
            string name,
            IReadOnlyList<DuctInsideRule> rules)
        {
            Validate(name, rules);
            return new DuctInsideLayoutProfile(name, isShipped: true, rules);
        }

        /// <summary>
        /// Validate runs in three passes. The first pass checks each rule alone and indexes the
        /// rules by role. The second checks that every role named by another rule has its own rule.
        /// The third follows each chain of relative rules and rejects any loop.
        /// </summary>
        private static void Validate(string name, IReadOnlyList<DuctInsideRule> rules)
        {
            if (rules.Count == 0)
                throw Error(name, "the 'roles' list is empty.");

            var byRole = new Dictionary<DuctInsideLayoutRole, DuctInsideRule>();

            foreach (var rule in rules)
            {
                // A cast integer can give an enum value with no name. This check catches such
                // values before they reach ToString or the tables.
                if (!Enum.IsDefined(typeof(DuctInsideLayoutRole), rule.Role))
                    throw Error(name, $"unsupported role value '{(int)rule.Role}'.");

                if (byRole.ContainsKey(rule.Role))
                    throw Error(name, $"{rule.Role} has more than one rule.");

                if (rule is DuctInsideRule.At at && !SpotNames.ContainsKey(at.Spot))
                    throw Error(name, $"{rule.Role}: unsupported spot value '{(int)at.Spot}'.");

                if (rule is DuctInsideRule.Beside beside && !RelationNames.ContainsKey(beside.Relation))
                    throw Error(name, $"{rule.Role}: unsupported relation value '{(int)beside.Relation}'.");

                // The index is filled completely before the second pass. That is why a Beside rule
                // may point to a role listed after it.
                byRole[rule.Role] = rule;
            }

            foreach (var rule in rules)
            {
                if (rule is DuctInsideRule.Beside beside && !byRole.ContainsKey(beside.Other))
                    throw Error(name, $"{rule.Role} is placed next to {beside.Other}, which has no rule.");
            }

            // Follow each rule to the role it is placed next to until a rule with a spot is
            // reached; coming back to a role already on the way means the rules go in a circle.
            foreach (var rule in rules)
            {
                // Each walk starts fresh from one rule, so every rule's chain is checked even if
                // other walks already covered part of it.
                var inOrder = new List<DuctInsideLayoutRole>();
                var current = rule;

                while (current is DuctInsideRule.Beside step)
                {
                    inOrder.Add(current.Role);

                    // Suppose X is right of A, A is right of B, and B is right of A. The walk from
                    // X collects [X, A, B] and then meets A again. SkipWhile drops the lead-in X,
                    // so the message reads "A > B > A". A rule placed next to itself gives "A >
                    // A".
                    if (inOrder.Contains(step.Other))
                    {
                        var loop = inOrder.SkipWhile(role => role != step.Other).Append(step.Other);
                        throw Error(name, $"the rules go in a circle: {string.Join(" > ", loop)}.");
                    }

                    // This lookup cannot fail, because the second pass proved that Other has a
                    // rule. The walk always ends, because each step either adds a new role or
                    // throws.
                    current = byRole[step.Other];
                }
            }
        }

        private static DuctInsideRule ParseRule(string profileName, JsonElement entry)
        {
            if (entry.ValueKind != JsonValueKind.Object)
                throw Error(profileName, "each entry in 'roles' must be an object.");

            DuctInsideLayoutRole? role = null;
            string? placementKey = null;
            string? placementValue = null;

            foreach (var property in entry.EnumerateObject())
            {
                // A value that is not a string becomes null here. The role and placement checks
                // below then report it as a bad value, using the raw JSON in their messages.
                var text = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : null;

                if (property.Name == "role")
                {
                    if (role is not null)
                        throw Error(profileName, "an entry gives 'role' more than once.");

                    role = ParseRole(profileName, text, property.Value);
                }
                else if (property.Name == "at" || RelationNames.Values.Contains(property.Name))
                {
                    // The check for the same key comes first, so a repeated key gets its own
                    // message and is not reported as two different placements.
                    if (placementKey == property.Name)
                        throw Error(profileName, $"an entry gives '{property.Name}' more than once.");
                    if (placementKey is not null)
                        throw Error(profileName, $"an entry has both '{placementKey}' and '{property.Name}'. Give each role one.");

                    placementKey = property.Name;
                    placementValue = text ?? throw Error(profileName, $"'{property.Name}' must be text, not {property.Value}.");
                }
                else
                {
                    throw Error(profileName, $"unknown setting '{property.Name}'.");
                }
            }

            if (role is null)
                throw Error(profileName, "an entry in 'roles' has no 'role'.");

            if (placementKey is null)
                throw Error(profileName,
                    $"{role} needs one of: at, {string.Join(", ", RelationNames.Values)}.");

            if (placementKey == "at")
            {
                // When no spot matches, FirstOrDefault returns a default pair whose Value is null,
                // and that null is the test for an unknown spot.
                var spot = SpotNames.FirstOrDefault(pair => pair.Value == placementValue);
                if (spot.Value is null)
                    throw Error(profileName, $"{role}: unknown spot '{placementValue}'. Spots: {string.Join(", ", SpotNames.Values)}.");

                return new DuctInsideRule.At(role.Value, spot.Key);
            }

            // The placement key is not "at", and it was only accepted if it is one of the relation
            // names. So First always finds a match.
            var relation = RelationNames.First(pair => pair.Value == placementKey).Key;
            // No raw value is passed, because placementValue is already known to be text.
            var other = ParseRole(profileName, placementValue, raw: null);
            return new DuctInsideRule.Beside(role.Value, relation, other);
        }

        /// <summary>
        /// Names are matched case-sensitively against the enum member names only. So "size" and
        /// numeric text such as "1" are both rejected.
        /// </summary>
        private static DuctInsideLayoutRole ParseRole(string profileName, string? text, JsonElement? raw)
        {
            foreach (DuctInsideLayoutRole role in Enum.GetValues(typeof(DuctInsideLayoutRole)))
            {
                if (string.Equals(role.ToString(), text, StringComparison.Ordinal))
                    return role;
            }

            throw Error(profileName,
                $"unknown role '{text ?? raw?.ToString()}'. Roles: {string.Join(", ", Enum.GetNames(typeof(DuctInsideLayoutRole)))}.");
        }

        /// <summary>
        /// Every error carries the profile name, so a user can tell which profile failed.
        /// </summary>
        private static InvalidOperationException Error(string profileName, string message, Exception? inner = null)
            => new($"Duct-inside layout profile '{profileName}': {message}", inner);
        /// <summary>
        /// Shipped is declared after Default1 and Default2 so that it captures the built instances.
        /// Declared above them, it would hold nulls.
        /// </summary>
        public static IReadOnlyList<DuctInsideLayoutProfile> Shipped { get; } =
            [Default1, Default2];
    }
}
