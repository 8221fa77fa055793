#nullable enable

namespace TorviNia.AiServer.Contracts
{
    /// <summary>
    /// Defines an implementation of <see cref="global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver" /> that provides type metadata for the source generator.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.AiCapabilitiesResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.AiAccessResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.AiQuotaResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.CreateConversationRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.CreateConversationResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.ConversationSummaryResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.ConversationListResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.ConversationDetailResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.ConversationDeletionResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.SubmitModelingMessageRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.SubmitModelingMessageResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.PlanEventRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.PlanFeedbackRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.AiErrorDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.CadNativeInferenceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.CadNativeInferenceResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TorviNia.AiServer.Contracts.CadNativeInferenceServiceInfo))]
    public sealed partial class AiContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private void AiCapabilitiesResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiCapabilitiesResponse? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_schemaVersion, value.SchemaVersion);
            writer.WriteString(PropName_capabilityVersion, value.CapabilityVersion);
            writer.WriteBoolean(PropName_aiModelingEnabled, value.AiModelingEnabled);
            writer.WriteNumber(PropName_maximumInputCharacters, value.MaximumInputCharacters);
            writer.WriteNumber(PropName_maximumOperations, value.MaximumOperations);
            writer.WritePropertyName(PropName_shapeKinds);
            IReadOnlyListStringSerializeHandler(writer, value.ShapeKinds);
            writer.WritePropertyName(PropName_operations);
            IReadOnlyListStringSerializeHandler(writer, value.Operations);
            writer.WritePropertyName(PropName_shapeDefinitions);
            IReadOnlyListAiShapeCapabilityDtoSerializeHandler(writer, value.ShapeDefinitions);
            writer.WritePropertyName(PropName_features);
            AiFeatureFlagsDtoSerializeHandler(writer, value.Features);
            writer.WriteEndObject();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiCapabilitiesResponseCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
new()
{
    Name = "SchemaVersion",
    ParameterType = typeof(int),
    Position = 0,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "CapabilityVersion",
    ParameterType = typeof(string),
    Position = 1,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "AiModelingEnabled",
    ParameterType = typeof(bool),
    Position = 2,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "MaximumInputCharacters",
    ParameterType = typeof(int),
    Position = 3,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "MaximumOperations",
    ParameterType = typeof(int),
    Position = 4,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "ShapeKinds",
    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
    Position = 5,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "Operations",
    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
    Position = 6,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "ShapeDefinitions",
    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiShapeCapabilityDto>),
    Position = 7,
    HasDefaultValue = true,
    DefaultValue = default(global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiShapeCapabilityDto>?),
    IsNullable = true,
},
new()
{
    Name = "Features",
    ParameterType = typeof(global::TorviNia.AiServer.Contracts.AiFeatureFlagsDto),
    Position = 8,
    HasDefaultValue = true,
    DefaultValue = null,
    IsNullable = true,
},
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiClarificationDto> AiClarificationDto
        {
            get
            {
                return _AiClarificationDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiClarificationDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiClarificationDto));
            }
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiClarificationDto> Create_AiClarificationDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiClarificationDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiClarificationDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiClarificationDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args =>
                    {
                        var typedArgs = (global::System.Collections.Generic.IReadOnlyList<string>)args[0];
                        return new global::TorviNia.AiServer.Contracts.AiClarificationDto(typedArgs);
                    },
                    PropertyMetadataInitializer = _ => AiClarificationDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AiClarificationDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiClarificationDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: new global::System.Type[] { typeof(global::System.Collections.Generic.IReadOnlyList<string>) } , modifiers: null),
                    SerializeHandler = AiClarificationDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiClarificationDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AiClarificationDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiClarificationDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiClarificationDto)obj).Questions,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Questions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiClarificationDto).GetProperty("Questions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<string>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private void AiClarificationDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiClarificationDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_questions);
            IReadOnlyListStringSerializeHandler(writer, value.Questions);
            writer.WriteEndObject();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiClarificationDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
new()
{
    Name = "Questions",
    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
    Position = 0,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiConditionDto> AiConditionDto
        {
            get
            {
                return _AiConditionDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiConditionDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiConditionDto));
            }
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiConditionDto> Create_AiConditionDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiConditionDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiConditionDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiConditionDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args =>
                    {
                        var typedArgs = (global::TorviNia.AiServer.Contracts.AiExpressionDto)args[0];
                        return new global::TorviNia.AiServer.Contracts.AiConditionDto(typedArgs, (string)args[1], (global::TorviNia.AiServer.Contracts.AiExpressionDto)args[2]);
                    },
                    PropertyMetadataInitializer = _ => AiConditionDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AiConditionDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiConditionDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: new global::System.Type[] { typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto), typeof(string), typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto) } , modifiers: null),
                    SerializeHandler = AiConditionDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiConditionDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AiConditionDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::TorviNia.AiServer.Contracts.AiExpressionDto>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TorviNia.AiServer.Contracts.AiExpressionDto>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiConditionDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiConditionDto)obj).Left,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Left",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiConditionDto).GetProperty("Left", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiConditionDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiConditionDto)obj).Operator,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Operator",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiConditionDto).GetProperty("Operator", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::TorviNia.AiServer.Contracts.AiExpressionDto>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TorviNia.AiServer.Contracts.AiExpressionDto>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiConditionDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiConditionDto)obj).Right,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Right",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiConditionDto).GetProperty("Right", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            return properties;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private void AiConditionDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiConditionDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_left);
            AiExpressionDtoSerializeHandler(writer, value.Left);
            writer.WriteString(PropName_operator, value.Operator);
            writer.WritePropertyName(PropName_right);
            AiExpressionDtoSerializeHandler(writer, value.Right);
            writer.WriteEndObject();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiConditionDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
new()
{
    Name = "Left",
    ParameterType = typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto),
    Position = 0,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "Operator",
    ParameterType = typeof(string),
    Position = 1,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "Right",
    ParameterType = typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto),
    Position = 2,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse> AiDeviceCredentialResponse
        {
            get
            {
                return _AiDeviceCredentialResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse));
            }
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse> Create_AiDeviceCredentialResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args =>
                    {
                        var typedArgs = (string)args[0];
                        return new global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse(typedArgs, (global::System.DateTimeOffset)args[1]);
                    },
                    PropertyMetadataInitializer = _ => AiDeviceCredentialResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = AiDeviceCredentialResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: new global::System.Type[] { typeof(string), typeof(global::System.DateTimeOffset) } , modifiers: null),
                    SerializeHandler = AiDeviceCredentialResponseSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AiDeviceCredentialResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse)obj).Credential,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Credential",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse).GetProperty("Credential", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse)obj).ExpiresAtUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAtUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse).GetProperty("ExpiresAtUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            return properties;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private void AiDeviceCredentialResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiDeviceCredentialResponse? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_credential, value.Credential);
            writer.WriteString(PropName_expiresAtUtc, value.ExpiresAtUtc);
            writer.WriteEndObject();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiDeviceCredentialResponseCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
new()
{
    Name = "Credential",
    ParameterType = typeof(string),
    Position = 0,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
new()
{
    Name = "ExpiresAtUtc",
    ParameterType = typeof(global::System.DateTimeOffset),
    Position = 1,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
},
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiErrorDto> AiErrorDto
        {
            get
            {
                return _AiErrorDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiErrorDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiErrorDto));
            }
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Trimming annotations are present on all types in the context graph.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiErrorDto> Create_AiErrorDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiErrorDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiErrorDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiErrorDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args =>
                    {
                        var typedArgs = (string)args[0];
                        return new global::TorviNia.AiServer.Contracts.AiErrorDto(typedArgs, (string)args[1]);
                    },
                    PropertyMetadataInitializer = _ => AiErrorDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AiErrorDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiErrorDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: new global::System.Type[] { typeof(string), typeof(string) } , modifiers: null),
                    SerializeHandler = AiErrorDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiErrorDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
