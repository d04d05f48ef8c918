using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Galvoto.Client.Chat;

namespace Galvoto.Client.Api
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.504")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, PropertyNameCaseInsensitive = true, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.TelemetryEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::System.Collections.Generic.List<global::Galvoto.Client.Api.TelemetryIngestedEventData>>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.TelemetryFeedbackUpdateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryFeedbackUpdateData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.TelemetryAftercareUpdateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ErrorReportRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.BugReportRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.ChatInboxData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Chat.SendChatMessageRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.ChatMessageDto>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Chat.MarkChatReadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Chat.MarkChatReadData>))]
    internal sealed partial class GalvotoApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }
            ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>>? _ApiResponseBugReportData;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>> ApiResponseBugReportData
        {
            get => _ApiResponseBugReportData ?? (_ApiResponseBugReportData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>>)Options.GetTypeInfo(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>> Create_ApiResponseBugReportData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>((bool)args[0], (global::Galvoto.Client.Api.BugReportData?)args[1]),
                    PropertyMetadataInitializer = _ => ApiResponseBugReportDataPropInit(options),
                    ConstructorParameterMetadataInitializer = ApiResponseBugReportDataCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(global::Galvoto.Client.Api.BugReportData) }, null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ApiResponseBugReportDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0Value = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>),
                Converter = null,
                Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>)obj).Success,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Success",
                JsonPropertyName = "success",
                AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>).GetProperty("Success", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0Value);
            var info1Value = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvoto.Client.Api.BugReportData?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>),
                Converter = null,
                Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>)obj).Data,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Data",
                JsonPropertyName = "data",
                AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.BugReportData>).GetProperty("Data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::Galvoto.Client.Api.BugReportData), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Galvoto.Client.Api.BugReportData?>(options, info1Value);
            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ApiResponseBugReportDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Success",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Data",
                ParameterType = typeof(global::Galvoto.Client.Api.BugReportData),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            }
        };
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>>? _ApiResponseErrorReportData;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>> ApiResponseErrorReportData
        {
            get => _ApiResponseErrorReportData ?? (_ApiResponseErrorReportData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>>)Options.GetTypeInfo(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>> Create_ApiResponseErrorReportData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>((bool)args[0], (global::Galvoto.Client.Api.ErrorReportData?)args[1]),
                    PropertyMetadataInitializer = _ => ApiResponseErrorReportDataPropInit(options),
                    ConstructorParameterMetadataInitializer = ApiResponseErrorReportDataCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(global::Galvoto.Client.Api.ErrorReportData) }, null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ApiResponseErrorReportDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0Value = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>),
                Converter = null,
                Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>)obj).Success,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Success",
                JsonPropertyName = "success",
                AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>).GetProperty("Success", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0Value);
            var info1Value = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvoto.Client.Api.ErrorReportData?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>),
                Converter = null,
                Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>)obj).Data,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Data",
                JsonPropertyName = "data",
                AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.ErrorReportData>).GetProperty("Data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::Galvoto.Client.Api.ErrorReportData), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Galvoto.Client.Api.ErrorReportData?>(options, info1Value);
            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ApiResponseErrorReportDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Success",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Data",
                ParameterType = typeof(global::Galvoto.Client.Api.ErrorReportData),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            }
        };
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>>? _ApiResponseTelemetryAftercareUpdateData;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>> ApiResponseTelemetryAftercareUpdateData
        {
            get => _ApiResponseTelemetryAftercareUpdateData ?? (_ApiResponseTelemetryAftercareUpdateData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>>)Options.GetTypeInfo(typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>> Create_ApiResponseTelemetryAftercareUpdateData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>((bool)args[0], (global::Galvoto.Client.Api.TelemetryAftercareUpdateData?)args[1]),
                    PropertyMetadataInitializer = _ => ApiResponseTelemetryAftercareUpdateDataPropInit(options),
                    ConstructorParameterMetadataInitializer = ApiResponseTelemetryAftercareUpdateDataCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(global::Galvoto.Client.Api.TelemetryAftercareUpdateData) }, null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ApiResponseTelemetryAftercareUpdateDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0Value = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>),
                Converter = null,
                Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>)obj).Success,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Success",
                JsonPropertyName = "success",
                AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>).GetProperty("Success", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0Value);
            var info1Value = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvoto.Client.Api.TelemetryAftercareUpdateData?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>),
                Converter = null,
                Getter = static obj => ((global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>)obj).Data,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Data",
                JsonPropertyName = "data",
                AttributeProviderFactory = static () => typeof(global::Galvoto.Client.Api.ApiResponse<global::Galvoto.Client.Api.TelemetryAftercareUpdateData>).GetProperty("Data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::Galvoto.Client.Api.TelemetryAftercareUpdateData), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Galvoto.Client.Api.TelemetryAftercareUpdateData?>(options, info1Value);
            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ApiResponseTelemetryAftercareUpdateDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Success",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Data",
                ParameterType = typeof(global::Galvoto.Client.Api.TelemetryAftercareUpdateData),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            }
        };
    }
}
