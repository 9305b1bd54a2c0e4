#nullable enable
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Telronex.Core.Update;

// ──────────────────────────────────────────────────────────────────
// UpdateInfo용 Source Generation JsonSerializerContext
// ──────────────────────────────────────────────────────────────────
#pragma warning disable CS0618

[JsonSerializable(typeof(UpdateInfo))]
[System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
internal sealed class UpdateJson : JsonSerializerContext, IJsonTypeInfoResolver
{
    private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions();

    public static UpdateJson Default { get; } = new UpdateJson(new JsonSerializerOptions(s_defaultOptions));

    public JsonTypeInfo<bool> Boolean
    {
        get => field ?? (field = (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool))!);
    }

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<UpdateInfo> UpdateInfo
    {
        get => field ?? (field = (JsonTypeInfo<UpdateInfo>)Options.GetTypeInfo(typeof(UpdateInfo))!);
    }

    private JsonTypeInfo<UpdateInfo> Create_UpdateInfo(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<UpdateInfo>(options, out JsonTypeInfo<UpdateInfo> jsonTypeInfo))
        {
            // UpdateInfo는 record with init-only 속성 → alternative constructor 방식 사용
            JsonObjectInfoValues<UpdateInfo> objectInfo = new()
            {
                // record의 init-only 속성은 ObjectCreator 없이
                // ObjectWithParameterizedConstructorCreator만 사용
                ObjectCreator = null,

                ObjectWithParameterizedConstructorCreator = static args => new UpdateInfo(
                    (string?)args[0],   // Platform
                    (string?)args[1],   // LatestVersion
                    (int)args[2],       // LatestBuild
                    (int)args[3],       // MinBuild
                    (bool)args[4],      // UpdateAvailable
                    (bool)args[5],      // Mandatory
                    (string?)args[6],   // Url
                    (string?)args[7]),  // StoreUrl

                PropertyMetadataInitializer = _ => UpdateInfoPropInit(options),
                ConstructorParameterMetadataInitializer = UpdateInfoCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(UpdateInfo).GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    binder: null,
                    [
                        typeof(string), typeof(string), typeof(int), typeof(int),
                        typeof(bool), typeof(bool), typeof(string), typeof(string)
                    ],
                    modifiers: null),

                SerializeHandler = UpdateInfoSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<UpdateInfo>(options, objectInfo);
            // NumberHandling은 적용하지 않음
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] UpdateInfoPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

        var info0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateInfo),
            Converter = null,
            Getter = static obj => ((UpdateInfo)obj).Platform,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Platform",
            JsonPropertyName = "platform",  // ← snake_case 매핑의 핵심
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "Platform",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

        var info1 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).LatestVersion,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "LatestVersion", JsonPropertyName = "latest_version",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "LatestVersion",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

        var info2 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).LatestBuild,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "LatestBuild", JsonPropertyName = "latest_build",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "LatestBuild",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(int), Array.Empty<Type>(), modifiers: null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

        var info3 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).MinBuild,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "MinBuild", JsonPropertyName = "min_build",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "MinBuild",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(int), Array.Empty<Type>(), modifiers: null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

        var info4 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).UpdateAvailable,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "UpdateAvailable", JsonPropertyName = "update_available",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "UpdateAvailable",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(bool), Array.Empty<Type>(), modifiers: null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

        var info5 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).Mandatory,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "Mandatory", JsonPropertyName = "mandatory",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "Mandatory",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(bool), Array.Empty<Type>(), modifiers: null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

        var infoUrl = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).Url,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "Url", JsonPropertyName = "url",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "Url",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<string?>(options, infoUrl);

        var storeUrlInfo = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).StoreUrl,
            Setter = static (_, __) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "StoreUrl",
            JsonPropertyName = "store_url",
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "StoreUrl",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<string?>(options, storeUrlInfo);
        var hasTargetInfo = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true, IsPublic = true, IsVirtual = false,
            DeclaringType = typeof(UpdateInfo), Converter = null,
            Getter = static obj => ((UpdateInfo)obj).HasTarget,
            Setter = null,  // HasTarget은 UpdateInfo의 computed property (readonly)
            IgnoreCondition = null, HasJsonInclude = false, IsExtensionData = false, NumberHandling = null,
            PropertyName = "HasTarget",
            JsonPropertyName = null,   // JSON 직렬화됨, 이름 동일
            AttributeProviderFactory = static () => typeof(UpdateInfo).GetProperty(
                "HasTarget",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null, typeof(bool), Array.Empty<Type>(), modifiers: null),
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, hasTargetInfo);

        return properties;
    }

    private void UpdateInfoSerializeHandler(Utf8JsonWriter writer, UpdateInfo? value)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStartObject();
        writer.WriteString(PropName_platform, value.Platform);
        writer.WriteString(PropName_latest_version, value.LatestVersion);
        writer.WriteNumber(PropName_latest_build, value.LatestBuild);
        writer.WriteNumber(PropName_min_build, value.MinBuild);
        writer.WriteBoolean(PropName_update_available, value.UpdateAvailable);
        writer.WriteBoolean(PropName_mandatory, value.Mandatory);
        writer.WriteString(PropName_url, value.Url);
        writer.WriteString(PropName_store_url, value.StoreUrl);
        writer.WriteBoolean(PropName_HasTarget, value.HasTarget);
        writer.WriteEndObject();
    }

    // UpdateInfo의 JsonEncodedText 캐시 (인코딩을 미리 준비)
    private static readonly JsonEncodedText PropName_platform        = JsonEncodedText.Encode("platform");
    private static readonly JsonEncodedText PropName_latest_version  = JsonEncodedText.Encode("latest_version");
    private static readonly JsonEncodedText PropName_latest_build    = JsonEncodedText.Encode("latest_build");
    private static readonly JsonEncodedText PropName_min_build       = JsonEncodedText.Encode("min_build");
    private static readonly JsonEncodedText PropName_update_available = JsonEncodedText.Encode("update_available");
    private static readonly JsonEncodedText PropName_mandatory       = JsonEncodedText.Encode("mandatory");
    private static readonly JsonEncodedText PropName_url             = JsonEncodedText.Encode("url");
    private static readonly JsonEncodedText PropName_store_url       = JsonEncodedText.Encode("store_url");
    private static readonly JsonEncodedText PropName_HasTarget       = JsonEncodedText.Encode("HasTarget");

    // ──────────────────────────────────────────────────────────────────
    // UpdateInfo record constructor 파라미터 메타데이터
    // 8개 생성자 파라미터 (HasTarget은 computed property → ctor 파라미터 없음)
    // ──────────────────────────────────────────────────────────────────
    private static JsonParameterInfoValues[] UpdateInfoCtorParamInit() => [
        new() { Name = "Platform",         ParameterType = typeof(string), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = true  },
        new() { Name = "LatestVersion",    ParameterType = typeof(string), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = true  },
        new() { Name = "LatestBuild",      ParameterType = typeof(int),    Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "MinBuild",         ParameterType = typeof(int),    Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "UpdateAvailable",  ParameterType = typeof(bool),   Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Mandatory",        ParameterType = typeof(bool),   Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Url",              ParameterType = typeof(string), Position = 6, HasDefaultValue = false, DefaultValue = null, IsNullable = true  },
        new() { Name = "StoreUrl",         ParameterType = typeof(string), Position = 7, HasDefaultValue = false, DefaultValue = null, IsNullable = true  },
    ];

    public JsonTypeInfo<int> Int32
    {
        get => field ?? (field = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int))!);
    }

    private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<string> String
    {
        get => field ?? (field = (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string))!);
    }

    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

    public UpdateJson() : base(null) { }

    public UpdateJson(JsonSerializerOptions options) : base(options) { }

    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        jsonTypeInfo = null!;
        return false;
    }

    private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            JsonConverter? runtimeConverter = options.Converters[i];
            if (runtimeConverter != null && runtimeConverter.CanConvert(type))
            {
                return ExpandConverter(type, runtimeConverter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
        }

        if (converter is JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options)!;
            if (converter is null or JsonConverterFactory)
            {
                throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
            }
        }

        return converter;
    }

    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        Options.TryGetTypeInfo(type, out JsonTypeInfo? info);
        return info;
    }

    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }
        if (type == typeof(UpdateInfo))
        {
            return Create_UpdateInfo(options);
        }
        if (type == typeof(int))
        {
            return Create_Int32(options);
        }
        if (type == typeof(string))
        {
            return Create_String(options);
        }
        return null;
    }
}
#pragma warning restore CS0618
