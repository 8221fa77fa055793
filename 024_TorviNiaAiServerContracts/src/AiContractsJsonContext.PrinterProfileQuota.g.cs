#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used

namespace TorviNia.AiServer.Contracts
{
    public sealed partial class AiContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiPrinterDto> AiPrinterDto
        {
            get => _AiPrinterDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiPrinterDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiPrinterDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiPrinterDto> Create_AiPrinterDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiPrinterDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiPrinterDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiPrinterDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TorviNia.AiServer.Contracts.AiPrinterDto((string)args[0], (global::TorviNia.AiServer.Contracts.AiBuildVolumeDto)args[1]),
                    PropertyMetadataInitializer = _ => AiPrinterDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AiPrinterDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiPrinterDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{ typeof(string), typeof(global::TorviNia.AiServer.Contracts.AiBuildVolumeDto) }, null),
                    SerializeHandler = AiPrinterDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiPrinterDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AiPrinterDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiPrinterDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiPrinterDto)obj).Model,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Model",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiPrinterDto).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TorviNia.AiServer.Contracts.AiBuildVolumeDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiPrinterDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiPrinterDto)obj).BuildVolume,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BuildVolume",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiPrinterDto).GetProperty("BuildVolume", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::TorviNia.AiServer.Contracts.AiBuildVolumeDto), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::TorviNia.AiServer.Contracts.AiBuildVolumeDto>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void AiPrinterDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiPrinterDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_model, value.Model);
            writer.WritePropertyName(PropName_buildVolume);
            AiBuildVolumeDtoSerializeHandler(writer, value.BuildVolume);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiPrinterDtoCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Model",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new()
                {
                    Name = "BuildVolume",
                    ParameterType = typeof(global::TorviNia.AiServer.Contracts.AiBuildVolumeDto),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                }
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiProfileDto> AiProfileDto
        {
            get => _AiProfileDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiProfileDto>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiProfileDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiProfileDto> Create_AiProfileDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiProfileDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiProfileDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiProfileDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TorviNia.AiServer.Contracts.AiProfileDto((global::System.Collections.Generic.IReadOnlyList<string>)args[0], (global::System.Collections.Generic.IReadOnlyList<string>)args[1]),
                    PropertyMetadataInitializer = _ => AiProfileDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AiProfileDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiProfileDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{ typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<string>) }, null),
                    SerializeHandler = AiProfileDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiProfileDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AiProfileDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiProfileDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiProfileDto)obj).Outer,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Outer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiProfileDto).GetProperty("Outer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TorviNia.AiServer.Contracts.AiProfileDto),
                Converter = null,
                Getter = static obj => ((global::TorviNia.AiServer.Contracts.AiProfileDto)obj).Holes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Holes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiProfileDto).GetProperty("Holes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void AiProfileDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiProfileDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_outer);
            IReadOnlyListStringSerializeHandler(writer, value.Outer);
            writer.WritePropertyName(PropName_holes);
            IReadOnlyListStringSerializeHandler(writer, value.Holes);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiProfileDtoCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Outer",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new()
                {
                    Name = "Holes",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                }
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiQuotaResponse> AiQuotaResponse
        {
            get => _AiQuotaResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiQuotaResponse>)Options.GetTypeInfo(typeof(global::TorviNia.AiServer.Contracts.AiQuotaResponse));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiQuotaResponse> Create_AiQuotaResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TorviNia.AiServer.Contracts.AiQuotaResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TorviNia.AiServer.Contracts.AiQuotaResponse> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TorviNia.AiServer.Contracts.AiQuotaResponse> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TorviNia.AiServer.Contracts.AiQuotaResponse((int)args[0], (int)args[1], (int)args[2], (global::System.DateTimeOffset)args[3]),
                    PropertyMetadataInitializer = _ => AiQuotaResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = AiQuotaResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TorviNia.AiServer.Contracts.AiQuotaResponse).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{ typeof(int), typeof(int), typeof(int), typeof(global::System.DateTimeOffset) }, null),
                    SerializeHandler = AiQuotaResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TorviNia.AiServer.Contracts.AiQuotaResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void AiPrimitiveParametersDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TorviNia.AiServer.Contracts.AiPrimitiveParametersDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_radialSegments);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RadialSegments, NullableInt32);
            writer.WritePropertyName(PropName_verticalSegments);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.VerticalSegments, NullableInt32);
            writer.WritePropertyName(PropName_cornerSegments);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.CornerSegments, NullableInt32);
            writer.WritePropertyName(PropName_tubeSegments);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TubeSegments, NullableInt32);
            writer.WritePropertyName(PropName_cornerRadiusRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.CornerRadiusRatio, NullableDouble);
            writer.WritePropertyName(PropName_topRadiusRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TopRadiusRatio, NullableDouble);
            writer.WritePropertyName(PropName_wallThicknessRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.WallThicknessRatio, NullableDouble);
            writer.WritePropertyName(PropName_tubeRadiusRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TubeRadiusRatio, NullableDouble);
            writer.WritePropertyName(PropName_majorRadiusRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MajorRadiusRatio, NullableDouble);
            writer.WritePropertyName(PropName_bevelSize);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BevelSize, NullableDouble);
            writer.WritePropertyName(PropName_startAngleDegrees);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StartAngleDegrees, NullableDouble);
            writer.WritePropertyName(PropName_slopeRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SlopeRatio, NullableDouble);
            writer.WritePropertyName(PropName_capHeightRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.CapHeightRatio, NullableDouble);
            writer.WritePropertyName(PropName_capsuleCapRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.CapsuleCapRatio, NullableDouble);
            writer.WritePropertyName(PropName_edgeRadiusRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.EdgeRadiusRatio, NullableDouble);
            writer.WritePropertyName(PropName_starPoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StarPoints, NullableInt32);
            writer.WritePropertyName(PropName_innerRadiusRatio);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.InnerRadiusRatio, NullableDouble);
            writer.WritePropertyName(PropName_twistDegrees);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TwistDegrees, NullableDouble);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AiPrimitiveParametersDtoCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "RadialSegments",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 0,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "VerticalSegments",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 1,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "CornerSegments",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 2,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "TubeSegments",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 3,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "CornerRadiusRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "TopRadiusRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 5,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "WallThicknessRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 6,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "TubeRadiusRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 7,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "MajorRadiusRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 8,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "BevelSize",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 9,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "StartAngleDegrees",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 10,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "SlopeRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 11,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "CapHeightRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 12,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "CapsuleCapRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 13,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "EdgeRadiusRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 14,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "StarPoints",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 15,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "InnerRadiusRatio",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 16,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                },
                new()
                {
                    Name = "TwistDegrees",
                    ParameterType = typeof(global::System.Nullable<global::System.Double>),
                    Position = 17,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true
                }
            };
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
