using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Serialization;

namespace Galvoto.Compute.Placement.Replay;

/// <summary>
/// Writes and reads a closed replay scene: the placement scene plus the obstacle collection that
/// produced it. The file is GZip-compressed JSON; <see cref="Write"/> and <see cref="Read"/> are
/// inverses. Candidates refer to their element geometry by its index in the scene's element list
/// instead of repeating that geometry.
/// </summary>
public static class PlacementSceneFile
{
    /// <summary>
    /// Read rejects any file whose "format" differs from this number, so changing the wire layout
    /// without changing it makes older files fail in less obvious ways.
    /// </summary>
    private const int FormatVersion = 2;
    /// <summary>
    /// This is above the System.Text.Json default of 64, and it is used for both the parser and the
    /// serializer so that the two limits agree on nested polymorphic geometry.
    /// </summary>
    private const int MaxDepth = 256;

    public static void Write(PlacementScene scene, string path)
    {
        // The element list itself must use the plain options; written with candidateOptions, each
        // element would come out as an index into its own list.
        var options = CreateOptions(null);
        var candidateOptions = CreateOptions(new SharedGeometryReference(scene.Elements));
        // Disposal runs in reverse order: the writer flushes into the GZip stream, which then
        // writes its trailer before the file closes.
        using var stream = File.Create(path);
        using var gzip = new GZipStream(stream, CompressionLevel.Fastest);
        using var writer = new Utf8JsonWriter(gzip);
        writer.WriteStartObject();
        writer.WriteNumber("format", FormatVersion);
        writer.WritePropertyName("settings");
        JsonSerializer.Serialize(writer, scene.Settings, options);
        // Layout documents go through default serializer options, not the scene options, and are
        // read back as raw text by the profile's own Parse.
        writer.WriteString("ductInsideLayoutName", scene.DuctInsideLayout.Name);
        writer.WritePropertyName("ductInsideLayout");
        JsonSerializer.Serialize(writer, scene.DuctInsideLayout.ToDocument());
        writer.WriteString("secondaryGroupLayoutName", scene.SecondaryGroupLayout.Name);
        writer.WritePropertyName("secondaryGroupLayout");
        JsonSerializer.Serialize(writer, scene.SecondaryGroupLayout.ToDocument());
        writer.WritePropertyName("overflowVisualFrame");
        JsonSerializer.Serialize(writer, scene.OverflowVisualFrame, options);
        writer.WritePropertyName("cropBoundary");
        JsonSerializer.Serialize(writer, scene.CropBoundary, options);
        writer.WritePropertyName("preExistingTagObstacles");
        JsonSerializer.Serialize(writer, scene.PreExistingTagObstacles, options);
        writer.WritePropertyName("viewObstacles");
        JsonSerializer.Serialize(writer, scene.ViewObstacles, options);
        writer.WritePropertyName("elements");
        JsonSerializer.Serialize(writer, scene.Elements, options);
        writer.WritePropertyName("candidates");
        // If any candidate holds a geometry instance that is not in scene.Elements by reference,
        // this throws partway through the write.
        JsonSerializer.Serialize(writer, scene.Candidates, candidateOptions);
        writer.WriteEndObject();
    }

    public static PlacementScene Read(string path)
    {
        using var stream = File.OpenRead(path);
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        // The whole decompressed file is held in memory, so properties can be looked up by name in
        // any order.
        using var document = JsonDocument.Parse(gzip, new JsonDocumentOptions { MaxDepth = MaxDepth });
        var root = document.RootElement;
        // GetProperty throws when "format" is absent, so a file without it never reaches the
        // version check.
        int format = root.GetProperty("format").GetInt32();
        if (format != FormatVersion)
            throw new InvalidDataException($"{path} is scene format {format}; this build reads format {FormatVersion}. Capture it again.");

        var options = CreateOptions(null);
        // Elements must be read first, because the candidate converter below indexes into this
        // exact list. That makes candidates share element instances by reference, as they did when
        // written.
        var elements = Deserialize<List<ElementPlacementGeometry>>(root, "elements", options);
        var candidates = Deserialize<List<PlacementCandidate>>(
            root,
            "candidates",
            CreateOptions(new SharedGeometryReference(elements)));
        // overflowVisualFrame is deserialized directly because null is a valid value there, while
        // the Deserialize helper rejects null. The two obstacle lists are not checked, so a JSON
        // null gives a null list.
        return new PlacementScene(
            Deserialize<GlobalPlacementSettings>(root, "settings", options),
            ReadDuctInsideLayout(root),
            ReadSecondaryGroupLayout(root),
            JsonSerializer.Deserialize<OverflowVisualFrame?>(root.GetProperty("overflowVisualFrame"), options),
            candidates,
            elements,
            JsonSerializer.Deserialize<List<PreExistingTagObstacle>>(root.GetProperty("preExistingTagObstacles"), options)!,
            JsonSerializer.Deserialize<List<RawViewObstacle>>(root.GetProperty("viewObstacles"), options)!,
            Deserialize<PlacementCropBoundary>(root, "cropBoundary", options));
    }

    private static DuctInsideLayoutProfile ReadDuctInsideLayout(JsonElement root)
    {
        // Files without a recorded layout document replay with Layout 1.
        if (root.TryGetProperty("ductInsideLayout", out var layout) is false)
            return DuctInsideLayoutProfile.Default1;
        // The name is required only when a document exists; a name without a document still falls
        // back to Layout 1 above, unlike the secondary group layout.
        if (root.TryGetProperty("ductInsideLayoutName", out var name) == false ||
            name.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("scene property 'ductInsideLayoutName' is missing");

        return DuctInsideLayoutProfile.Parse(name.GetString(), layout.GetRawText());
    }

    private static SecondaryGroupLayoutProfile ReadSecondaryGroupLayout(JsonElement root)
    {
        // The name's type is checked even when no document follows, because the shipped-name
        // lookup below also uses it.
        bool hasName = root.TryGetProperty("secondaryGroupLayoutName", out var name);
        if (hasName && name.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("scene property 'secondaryGroupLayoutName' is not a string");
        if (root.TryGetProperty("secondaryGroupLayout", out var layout))
        {
            if (hasName is false)
                throw new InvalidDataException("scene property 'secondaryGroupLayoutName' is missing");

            return SecondaryGroupLayoutProfile.Parse(name.GetString(), layout.GetRawText());
        }

        // A file that records only the name must resolve to a shipped layout; a name with no
        // document behind it would otherwise replay the default while reporting the recorded name.
        if (hasName is false)
            return SecondaryGroupLayoutProfile.Default1;

        // GetString cannot return null here, because the name was checked to be a JSON string
        // above.
        string recorded = name.GetString()!;
        return ProfileKinds.SecondaryGroupLayout.FindShipped(recorded)
            ?? throw new InvalidDataException($"scene secondary group layout '{recorded}' is not a shipped layout");
    }

    /// <summary>
    /// A missing property fails inside GetProperty, while a property that is present but JSON null
    /// fails here with the property's name.
    /// </summary>
    private static T Deserialize<T>(JsonElement root, string name, JsonSerializerOptions options)
    {
        return JsonSerializer.Deserialize<T>(root.GetProperty(name), options)
            ?? throw new InvalidDataException($"scene property '{name}' is null");
    }

    /// <summary>
    /// A fresh options object is built on each call, because each SharedGeometryReference is bound
    /// to one element list.
    /// </summary>
    private static JsonSerializerOptions CreateOptions(SharedGeometryReference? geometryReference)
    {
        var options = new JsonSerializerOptions
        {
            IncludeFields = true,
            MaxDepth = MaxDepth,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
            {
                Modifiers = { WriteConcreteTypes, SkipComputedProperties },
            },
            Converters =
            {
                new JsonStringEnumConverter(),
                new ReadOnlySetJsonConverter(),
                new CropBoundaryConverter(),
            },
        };
        if (geometryReference is not null)
            options.Converters.Add(geometryReference);
        return options;
    }

    private static readonly Assembly ComputeAssembly = typeof(PlacementScene).Assembly;

    /// <summary>
    /// This is computed once, when the class is first used. It keeps only instantiable,
    /// non-generic, non-delegate types whose names do not start with '&lt;'.
    /// </summary>
    private static readonly Type[] ConcreteComputeTypes = ComputeAssembly.GetTypes()
        .Where(type => type.IsAbstract is false && type.IsInterface is false && type.IsGenericTypeDefinition is false
            && type.Name.StartsWith("<", StringComparison.Ordinal) is false && typeof(Delegate).IsAssignableFrom(type) is false)
        .ToArray();

    // Every class of this assembly that has concrete subclasses gets polymorphic dispatch,
    // with each concrete type's full name as its discriminator.
    private static void WriteConcreteTypes(System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo)
    {
        // Value types are skipped because polymorphic dispatch applies only to reference types;
        // types from other assemblies keep default handling.
        var baseClass = typeInfo.Type;
        if (typeInfo.Kind is not System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object
            || baseClass.Assembly != ComputeAssembly
            || baseClass.IsValueType)
            return;

        // IsAssignableFrom also matches indirect subclasses. If C derives from B and B from A, A
        // lists both B and C, and B lists C.
        var derivedTypes = ConcreteComputeTypes.Where(candidate => candidate != baseClass && baseClass.IsAssignableFrom(candidate)).ToList();
        if (derivedTypes.Count is 0)
            return;

        typeInfo.PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
        {
            TypeDiscriminatorPropertyName = "$type",
        };
        // An abstract class or interface cannot be the runtime type of an instance, so it gets no
        // discriminator of its own. A concrete base needs one so that plain base instances still
        // round-trip. Because discriminators are full type names, renaming or moving a type makes
        // earlier files unreadable.
        if (baseClass.IsAbstract is false && baseClass.IsInterface is false)
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new System.Text.Json.Serialization.Metadata.JsonDerivedType(baseClass, baseClass.FullName!));
        foreach (var derivedType in derivedTypes)
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new System.Text.Json.Serialization.Metadata.JsonDerivedType(derivedType, derivedType.FullName!));
    }

    /// <summary>
    /// A get-only property that no public constructor parameter matches (case-insensitively) cannot
    /// be set when reading, so it is left out of the file. A get-only Width with a "width"
    /// parameter is kept, while a get-only Area with no matching parameter is dropped.
    /// </summary>
    private static void SkipComputedProperties(System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind is not System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object || typeInfo.Type.Assembly != ComputeAssembly)
            return;

        var constructorParameters = new HashSet<string>(
            typeInfo.Type.GetConstructors().SelectMany(constructor => constructor.GetParameters()).Select(parameter => parameter.Name!),
            StringComparer.OrdinalIgnoreCase);
        // The loop runs backwards so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (int i = typeInfo.Properties.Count - 1; i >= 0; i--)
        {
            var property = typeInfo.Properties[i];
            if (property.Set is null && constructorParameters.Contains(property.Name) is false)
                typeInfo.Properties.RemoveAt(i);
        }
    }

    private sealed class CropBoundaryConverter : JsonConverter<PlacementCropBoundary>
    {
        /// <summary>
        /// Wire is also serialized with the scene options, so its nested points get the same
        /// handling. When IsUncropped is true, any Loops are ignored and the shared Uncropped value
        /// is returned.
        /// </summary>
        public override PlacementCropBoundary Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var wire = JsonSerializer.Deserialize<Wire>(ref reader, options)!;
            return wire.IsUncropped ? PlacementCropBoundary.Uncropped : PlacementCropBoundary.FromLoops(wire.Loops);
        }

        public override void Write(Utf8JsonWriter writer, PlacementCropBoundary value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, new Wire(value.IsUncropped, value.Loops), options);

        private sealed record Wire(bool IsUncropped, IReadOnlyList<IReadOnlyList<Point2D>>? Loops);
    }

    /// <summary>
    /// Writes an element geometry as its index in the scene's element list, found by reference
    /// among the entries with the same element id, and reads such an index back.
    /// </summary>
    private sealed class SharedGeometryReference : JsonConverter<ElementPlacementGeometry>
    {
        private readonly IReadOnlyList<ElementPlacementGeometry> _elements;
        /// <summary>
        /// Indices are grouped by element id so Write only searches entries with the same id.
        /// Elements [A, B, A] give A:[0, 2] and B:[1].
        /// </summary>
        private readonly Dictionary<ElementKey, List<int>> _indicesByElementId = new();

        public SharedGeometryReference(IReadOnlyList<ElementPlacementGeometry> elements)
        {
            _elements = elements;
            for (int index = 0; index < elements.Count; index++)
            {
                if (_indicesByElementId.TryGetValue(elements[index].ElementId, out var indices) is false)
                    _indicesByElementId[elements[index].ElementId] = indices = new List<int>();
                indices.Add(index);
            }
        }

        /// <summary>
        /// The index is not range-checked here, so a bad index fails at the list indexer without a
        /// scene-specific message.
        /// </summary>
        public override ElementPlacementGeometry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => _elements[reader.GetInt32()];

        public override void Write(Utf8JsonWriter writer, ElementPlacementGeometry value, JsonSerializerOptions options)
        {
            // Entries are matched by reference rather than by value, so two equal-looking
            // geometries for one id still map to distinct indices. The second A instance in [A, B,
            // A] writes 2.
            int position = _indicesByElementId.TryGetValue(value.ElementId, out var indices)
                ? indices.FindIndex(i => ReferenceEquals(_elements[i], value))
                : -1;
            if (position < 0)
                throw new InvalidOperationException($"geometry for element {value.ElementId} is not in the scene's element list");
            // position is at least 0 only when the lookup succeeded, so indices is non-null here.
            writer.WriteNumberValue(indices![position]);
        }
    }
}
