#nullable enable

namespace TorviNia.App.Ai;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.Serialization.JsonSerializerDefaults.General, PropertyNamingPolicy=global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive=true, UnmappedMemberHandling=global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::TorviNia.App.Ai.AiLocalConversationRecord>))]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.21808")]
internal sealed partial class AiConversationRecordJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiClarificationDto>? _AiClarificationDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiConditionDto>? _AiConditionDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiExpressionDto>? _AiExpressionDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiModelingPlanDto>? _AiModelingPlanDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiOperationDto>? _AiOperationDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiParameterDto>? _AiParameterDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiPlanStepDto>? _AiPlanStepDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiPrimitiveParametersDto>? _AiPrimitiveParametersDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiProfileDto>? _AiProfileDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiQuotaResponse>? _AiQuotaResponse;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiReviewDto>? _AiReviewDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiReviewFindingDto>? _AiReviewFindingDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiTransformDto>? _AiTransformDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiUnsupportedDto>? _AiUnsupportedDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiVector3Dto>? _AiVector3Dto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.SubmitModelingMessageResponse>? _SubmitModelingMessageResponse;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.App.Ai.AiLocalConversationMessage>? _AiLocalConversationMessage;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.App.Ai.AiLocalConversationRecord>? _AiLocalConversationRecord;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, double>>? _DictionaryStringDouble;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::TorviNia.AiServer.Contracts.AiExpressionDto>>? _IReadOnlyDictionaryStringAiExpressionDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>>? _IReadOnlyListAiBlockDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiModelingPlanDto>>? _IReadOnlyListAiModelingPlanDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiOperationDto>>? _IReadOnlyListAiOperationDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiParameterDto>>? _IReadOnlyListAiParameterDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiPlanStepDto>>? _IReadOnlyListAiPlanStepDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiReviewFindingDto>>? _IReadOnlyListAiReviewFindingDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::TorviNia.App.Ai.AiLocalConversationMessage>>? _ListAiLocalConversationMessage;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::TorviNia.App.Ai.AiLocalConversationRecord>>? _ListAiLocalConversationRecord;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>? _NullableJsonElement;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>>? _NullableInt32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? _Double;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? Create_Double(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<double>>? _NullableDouble;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<double>>? Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<double>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<double>>(options, converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<double>> NullableDouble => _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<double>>)Options.GetTypeInfo(typeof(global::System.Nullable<double>));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiAppearanceDto>? _AiAppearanceDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiAppearanceDto> Create_AiAppearanceDto(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiAppearanceDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiAppearanceDto> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiAppearanceDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiAppearanceDto>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::TorviNia.AiServer.Contracts.AiAppearanceDto((string?)args[0], (global::System.Nullable<double>)args[1]),
                PropertyMetadataInitializer = _ => AiAppearanceDtoPropInit(options),
                ConstructorParameterMetadataInitializer = AiAppearanceDtoCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiAppearanceDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(global::System.Nullable<double>) }, modifiers: null),
                SerializeHandler = AiAppearanceDtoSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiAppearanceDto>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiAppearanceDto> AiAppearanceDto => _AiAppearanceDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiAppearanceDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiAppearanceDto));

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AiAppearanceDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties =
        [
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiAppearanceDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiAppearanceDto)obj).ColorHex,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ColorHex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiAppearanceDto).GetProperty("ColorHex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<double>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiAppearanceDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiAppearanceDto)obj).Opacity,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Opacity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiAppearanceDto).GetProperty("Opacity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<double>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }),
        ];
        return properties;
    }
    private void AiAppearanceDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiAppearanceDto? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_colorHex, value.ColorHex);
        writer.WritePropertyName(PropName_opacity);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Opacity, NullableDouble);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiAppearanceDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ColorHex",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Opacity",
            ParameterType = typeof(global::System.Nullable<double>),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiBlockDto>? _AiBlockDto;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiBlockDto> Create_AiBlockDto(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiBlockDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiBlockDto> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiBlockDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiBlockDto>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::TorviNia.AiServer.Contracts.AiBlockDto((string?)args[0], (string?)args[1], (global::TorviNia.AiServer.Contracts.AiOperationDto)args[2], (global::System.Collections.Generic.IReadOnlyDictionary<string, global::TorviNia.AiServer.Contracts.AiExpressionDto>?)args[3], (string?)args[4], (global::TorviNia.AiServer.Contracts.AiExpressionDto?)args[5], (string?)args[6], (global::TorviNia.AiServer.Contracts.AiExpressionDto?)args[7], (global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>?)args[8], (global::TorviNia.AiServer.Contracts.AiConditionDto?)args[9], (global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>?)args[10], (global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>?)args[11], (global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>?)args[12]),
                PropertyMetadataInitializer = _ => AiBlockDtoPropInit(options),
                ConstructorParameterMetadataInitializer = AiBlockDtoCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiBlockDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::TorviNia.AiServer.Contracts.AiOperationDto), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::TorviNia.AiServer.Contracts.AiExpressionDto>), typeof(string), typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto), typeof(string), typeof(global::TorviNia.AiServer.Contracts.AiExpressionDto), typeof(global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>), typeof(global::TorviNia.AiServer.Contracts.AiConditionDto), typeof(global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>), typeof(global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>), typeof(global::System.Collections.Generic.IReadOnlyList<global::TorviNia.AiServer.Contracts.AiBlockDto>) }, modifiers: null),
                SerializeHandler = AiBlockDtoSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiBlockDto>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiBlockDto> AiBlockDto => _AiBlockDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiBlockDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiBlockDto));
}
