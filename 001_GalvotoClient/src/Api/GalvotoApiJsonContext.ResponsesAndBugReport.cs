/*
 * Supplies System.Text.Json metadata that lets this context read and write the API's response
 * wrappers and bug-report payloads without reflection-based discovery. Each public JsonTypeInfo
 * property reads through Options.GetTypeInfo once and caches the result in a backing field. Each
 * Create_ method builds the object description for a given options instance: it either accepts a
 * converter-backed info or describes the object. That description has a constructor delegate, a
 * deferred property list and a constructor-parameter list. All these types are immutable from the
 * serializer's side, so deserialization always goes through the constructor, and the parameter
 * Position values must match the args indices that the constructor delegate reads.
 */
#nullable enable

namespace Galvoto.Client.Api;

using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

internal sealed partial class GalvotoApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{

    /// <summary>
    /// Typed metadata for a success flag paired with a list of telemetry-ingested events. Callers
    /// pass it to JsonSerializer so that no runtime type lookup is needed.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>> ApiResponseListTelemetryIngestedEventData
    {
        // The first read asks Options for the info and stores it, and later reads return the
        // stored instance. If two threads race on the first read, each may call GetTypeInfo, and
        // the last assignment is the one kept.
        get => _ApiResponseListTelemetryIngestedEventData ?? (_ApiResponseListTelemetryIngestedEventData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>>)Options.GetTypeInfo(typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>)));
    }

    /// <summary>
    /// Builds metadata bound to the options passed in, not to this context's Options. The
    /// properties closure below captures that same options value.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>> Create_ApiResponseListTelemetryIngestedEventData(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the helper yields an info, it is used as is and the object description below is
        // skipped. Only the resolver link further down is still applied.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>> jsonTypeInfo))
        {
            // ObjectCreator is null because the type has no parameterless path, so a JSON object
            // becomes an instance only through the two-argument constructor: args[0] is unboxed to
            // bool, and args[1] is cast to a list that may be null. SerializeHandler is null, so
            // writing walks the property metadata rather than a dedicated fast path. The property
            // initializer ignores its argument and uses the captured options.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>((bool)args[0]!, (global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>?)args[1]),
                PropertyMetadataInitializer = _ => ApiResponseListTelemetryIngestedEventDataPropInit(options),
                ConstructorParameterMetadataInitializer = ApiResponseListTelemetryIngestedEventDataCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(bool), typeof(global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>) }, modifiers: null),
                SerializeHandler = null
            };

            // Combines the options with the description. The property and parameter arrays are
            // only produced when the library calls the initializers.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>>(options, objectInfo);
            // Resets number handling to the default, so numeric members of this type are not read
            // from quoted JSON strings unless something else opts in.
            jsonTypeInfo.NumberHandling = default;
        }

        // Set on both branches, so even a converter-backed info reports this context as its source
        // resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Describes Success and Data in that order. The array size of 2 must equal the number of
    /// entries filled in below.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ApiResponseListTelemetryIngestedEventDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            // The setter throws because the property is init-only. On read, the value reaches the
            // object through the constructor parameter of the same name, so this setter is never
            // the route for incoming JSON. The wire name is the lower-case "success", while
            // PropertyName keeps the CLR spelling for matching.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>),
            Converter = null,
            Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>)obj).Success,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Success",
            JsonPropertyName = "success",
            AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(bool), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 0 holds Success, and slot 1 holds Data. Writing emits them in this array order, for
        // example {"success":true,"data":[...]}.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

        // Data carries the element list. It has no converter override, so the list is written with
        // whatever the options resolve for List of TelemetryIngestedEventData.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>),
            Converter = null,
            Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>)obj).Data,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Data",
            JsonPropertyName = "data",
            AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>).GetProperty("Data", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // No nullability flags are set on this entry, so a null Data is written as JSON null.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>(options, info1);

        return properties;
    }

    /// <summary>
    /// Positions 0 and 1 line up with args[0] and args[1] in the constructor delegate. Names match
    /// the PropertyName values above, which is how each JSON member is routed to its parameter.
    /// Success is a non-nullable bool, while Data is marked nullable, so a "data": null payload is
    /// accepted and passed on as null.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ApiResponseListTelemetryIngestedEventDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Without a default value, a JSON body that omits this member still calls the
            // constructor, receiving the parameter type's default, for example false.
            Name = "Success",
            ParameterType = typeof(bool),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Data",
            ParameterType = typeof(global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
    };
    /// <summary>
    /// Same two-entry shape as the telemetry wrapper, but Data is a single MarkChatReadData object
    /// rather than a list. The getters cast obj to the closed generic type, so they only work on
    /// instances of exactly that type.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ApiResponseMarkChatReadDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            // Init-only again: the throwing setter means values arrive only through the
            // constructor parameter named Success.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>),
            Converter = null,
            Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>)obj).Success,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Success",
            JsonPropertyName = "success",
            AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(bool), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // The order Success, then Data, fixes the output order, as in
        // {"success":false,"data":null}.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvoto.Client.Chat.MarkChatReadData>
        {
            // No custom converter is set, so MarkChatReadData is handled by whatever metadata the
            // options resolve for that type.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>),
            Converter = null,
            Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>)obj).Data,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Data",
            JsonPropertyName = "data",
            AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>).GetProperty("Data", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(global::Galvoto.Client.Chat.MarkChatReadData), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // The array is returned after both slots are filled. Leaving a slot unset would hand the
        // library a null entry.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Galvoto.Client.Chat.MarkChatReadData>(options, info1);

        return properties;
    }

    /// <summary>
    /// Same positions as the property list: Success is 0 and Data is 1. Data is nullable, so a
    /// failed or empty response with no data object deserializes cleanly.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ApiResponseMarkChatReadDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // The name must equal the Success PropertyName so the "success" JSON member binds to
            // this parameter.
            Name = "Success",
            ParameterType = typeof(bool),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Data",
            ParameterType = typeof(global::Galvoto.Client.Chat.MarkChatReadData),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Typed metadata for the single-field body that carries a bug report's id, cached after the
    /// first lookup in the same way as the other properties.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportData> BugReportData
    {
        // Lazy lookup and store. The cast is to the generic form so callers get a strongly typed
        // info.
        get => _BugReportData ?? (_BugReportData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportData>)Options.GetTypeInfo(typeof(global::Galvoto.Client.Api.BugReportData)));
    }

    /// <summary>
    /// Mirrors the telemetry wrapper's construction, but with a one-argument constructor.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportData> Create_BugReportData(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter-backed info, when the helper provides one, replaces the description below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvoto.Client.Api.BugReportData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportData> jsonTypeInfo))
        {
            // Deserialization calls the constructor with args[0] cast to string. The
            // null-forgiving operator only silences the compiler, so the cast itself lets a null
            // through to the constructor.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvoto.Client.Api.BugReportData> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Galvoto.Client.Api.BugReportData((string)args[0]!),
                PropertyMetadataInitializer = _ => BugReportDataPropInit(options),
                ConstructorParameterMetadataInitializer = BugReportDataCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.BugReportData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string) }, modifiers: null),
                SerializeHandler = null
            };

            // Builds the info against the options argument, matching the options captured by the
            // property initializer.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Galvoto.Client.Api.BugReportData>(options, objectInfo);
            // Default number handling. The type has only a string member, so this mainly keeps
            // behaviour in line with the other types.
            jsonTypeInfo.NumberHandling = default;
        }

        // Ties the result to this context in every case.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Single entry for Id, serialized as "id". Its throwing setter forces values in through the
    /// constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BugReportDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            // Public, non-virtual, instance property. The attribute provider looks it up by name
            // "Id" and type string, so renaming or retyping the property breaks that lookup.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Galvoto.Client.Api.BugReportData),
            Converter = null,
            Getter = static obj => ((global::Galvoto.Client.Api.BugReportData)obj).Id,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = "id",
            AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.BugReportData).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Only slot in a one-element array.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marks Id as non-nullable for both reading and writing. When the options enforce nullable
        // annotations, a null Id makes the serializer throw instead of writing "id": null.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        // Returns the one-entry array. Adding a property would require growing the array size
        // above.
        return properties;
    }

    /// <summary>
    /// One parameter at position 0, matching args[0]. IsNullable false declares that the
    /// constructor expects a non-null string.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BugReportDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Id",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Typed metadata for the outgoing bug-report body, resolved once and then reused.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportRequest> BugReportRequest
    {
        // Lazy lookup via Options, stored in the backing field on first access.
        get => _BugReportRequest ?? (_BugReportRequest = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportRequest>)Options.GetTypeInfo(typeof(global::Galvoto.Client.Api.BugReportRequest)));
    }

    /// <summary>
    /// Describes construction of a nine-argument type, with deserialization only through its
    /// constructor.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportRequest> Create_BugReportRequest(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the helper supplies a converter-backed info, the constructor description is not
        // built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvoto.Client.Api.BugReportRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.BugReportRequest> jsonTypeInfo))
        {
            // Argument order is fixed: a Guid, a DateTimeOffset, five strings cast with the
            // null-forgiving operator, then two strings cast as nullable. The Type array passed to
            // GetConstructor must list the same nine types in the same order, or the attribute
            // lookup finds no constructor.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvoto.Client.Api.BugReportRequest> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Galvoto.Client.Api.BugReportRequest((global::System.Guid)args[0]!, (global::System.DateTimeOffset)args[1]!, (string)args[2]!, (string)args[3]!, (string)args[4]!, (string)args[5]!, (string)args[6]!, (string?)args[7], (string?)args[8]),
                PropertyMetadataInitializer = _ => BugReportRequestPropInit(options),
                ConstructorParameterMetadataInitializer = BugReportRequestCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.BugReportRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.DateTimeOffset), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) }, modifiers: null),
                SerializeHandler = null
            };

            // Creates the info from the options and this description. The property and parameter
            // lists are supplied lazily through the two initializer delegates.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Galvoto.Client.Api.BugReportRequest>(options, objectInfo);
            // Numbers keep default handling, so the Guid and timestamp members use their normal
            // converters without string-number leniency.
            jsonTypeInfo.NumberHandling = default;
        }

        // Records this context as the resolver on either branch before the info is handed back.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
