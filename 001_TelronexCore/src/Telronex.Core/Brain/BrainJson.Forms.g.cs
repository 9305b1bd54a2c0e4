#nullable enable annotations
#pragma warning disable CS0612 // 'JsonSerializableAttribute.TypeInfoPropertyName' is obsolete
#pragma warning disable CS0618 // 'JsonSerializableAttribute.TypeInfoPropertyName' is obsolete
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS1591, CS8601, CS8602, CS8603, CS8604, CS8618, CS8714

namespace Telronex.Core.Brain
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    internal sealed partial class BrainJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Gets the <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// type <see cref="global::Telronex.Core.Brain.Discovery"/>.
        /// </summary>
        public JsonTypeInfo<global::Telronex.Core.Brain.Discovery> Discovery => _Discovery ??= (JsonTypeInfo<global::Telronex.Core.Brain.Discovery>)Options.GetTypeInfo(typeof(global::Telronex.Core.Brain.Discovery));

        private JsonTypeInfo<global::Telronex.Core.Brain.Discovery> Create_Discovery(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Brain.Discovery>(options, out JsonTypeInfo<global::Telronex.Core.Brain.Discovery> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Brain.Discovery>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Telronex.Core.Brain.Discovery((global::System.Collections.Generic.List<global::Telronex.Core.Brain.DiscoveredUrl>)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => DiscoveryPropInit(options),
                    ConstructorParameterMetadataInitializer = DiscoveryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Discovery).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.DiscoveredUrl>), typeof(string), typeof(string)], modifiers: null)!,
                    SerializeHandler = DiscoverySerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Brain.Discovery>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] DiscoveryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Brain.DiscoveredUrl>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Discovery),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Discovery)obj).Urls,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Urls",
                JsonPropertyName = "urls",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Discovery).GetProperty("Urls", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.DiscoveredUrl>), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Discovery),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Discovery)obj).Source,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Source",
                JsonPropertyName = "source",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Discovery).GetProperty("Source", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Discovery),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Discovery)obj).SitemapUrl,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SitemapUrl",
                JsonPropertyName = "sitemap_url",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Discovery).GetProperty("SitemapUrl", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void DiscoverySerializeHandler(Utf8JsonWriter writer, global::Telronex.Core.Brain.Discovery? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_urls);
            ListDiscoveredUrlSerializeHandler(writer, value.Urls);

            writer.WriteString(PropName_source, value.Source);
            writer.WriteString(PropName_sitemap_url, value.SitemapUrl);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] DiscoveryCtorParamInit() => [
            new()
            {
                Name = "Urls",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.DiscoveredUrl>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "Source",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "SitemapUrl",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
        ];

        /// <summary>
        /// Gets the <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// type <see cref="global::Telronex.Core.Brain.FormField"/>.
        /// </summary>
        public JsonTypeInfo<global::Telronex.Core.Brain.FormField> FormField => _FormField ??= (JsonTypeInfo<global::Telronex.Core.Brain.FormField>)Options.GetTypeInfo(typeof(global::Telronex.Core.Brain.FormField));

        private JsonTypeInfo<global::Telronex.Core.Brain.FormField> Create_FormField(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Brain.FormField>(options, out JsonTypeInfo<global::Telronex.Core.Brain.FormField> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Brain.FormField>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Telronex.Core.Brain.FormField((string)args[0], (string)args[1], (bool)args[2]),
                    PropertyMetadataInitializer = _ => FormFieldPropInit(options),
                    ConstructorParameterMetadataInitializer = FormFieldCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormField).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(bool)], modifiers: null)!,
                    SerializeHandler = FormFieldSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Brain.FormField>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] FormFieldPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.FormField),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.FormField)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormField).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.FormField),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.FormField)obj).Type,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Type",
                JsonPropertyName = "type",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormField).GetProperty("Type", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.FormField),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.FormField)obj).Required,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Required",
                JsonPropertyName = "required",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormField).GetProperty("Required", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void FormFieldSerializeHandler(Utf8JsonWriter writer, global::Telronex.Core.Brain.FormField? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_type, value.Type);
            writer.WriteBoolean(PropName_required, value.Required);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] FormFieldCtorParamInit() => [
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Type",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Required",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        ];

        /// <summary>
        /// Gets the <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// type <see cref="global::Telronex.Core.Brain.FormIn"/>.
        /// </summary>
        public JsonTypeInfo<global::Telronex.Core.Brain.FormIn> FormIn => _FormIn ??= (JsonTypeInfo<global::Telronex.Core.Brain.FormIn>)Options.GetTypeInfo(typeof(global::Telronex.Core.Brain.FormIn));

        private JsonTypeInfo<global::Telronex.Core.Brain.FormIn> Create_FormIn(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Brain.FormIn>(options, out JsonTypeInfo<global::Telronex.Core.Brain.FormIn> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Brain.FormIn>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Telronex.Core.Brain.FormIn((string)args[0], (string)args[1], (global::System.Collections.Generic.List<global::Telronex.Core.Brain.FormField>)args[2]),
                    PropertyMetadataInitializer = _ => FormInPropInit(options),
                    ConstructorParameterMetadataInitializer = FormInCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormIn).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.FormField>)], modifiers: null)!,
                    SerializeHandler = FormInSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Brain.FormIn>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] FormInPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.FormIn),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.FormIn)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormIn).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.FormIn),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.FormIn)obj).TriggerDescription,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TriggerDescription",
                JsonPropertyName = "trigger_description",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormIn).GetProperty("TriggerDescription", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Brain.FormField>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.FormIn),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.FormIn)obj).Fields,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Fields",
                JsonPropertyName = "fields",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.FormIn).GetProperty("Fields", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.FormField>), types: Array.Empty<Type>(), modifiers: null)!,
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void FormInSerializeHandler(Utf8JsonWriter writer, global::Telronex.Core.Brain.FormIn? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_trigger_description, value.TriggerDescription);
            writer.WritePropertyName(PropName_fields);
            ListFormFieldSerializeHandler(writer, value.Fields);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] FormInCtorParamInit() => [
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "TriggerDescription",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Fields",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.FormField>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        ];

        /// <summary>
        /// Gets the <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// type <see cref="global::Telronex.Core.Brain.ImproveIn"/>.
        /// </summary>
        public JsonTypeInfo<global::Telronex.Core.Brain.ImproveIn> ImproveIn => _ImproveIn ??= (JsonTypeInfo<global::Telronex.Core.Brain.ImproveIn>)Options.GetTypeInfo(typeof(global::Telronex.Core.Brain.ImproveIn));

        private JsonTypeInfo<global::Telronex.Core.Brain.ImproveIn> Create_ImproveIn(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Brain.ImproveIn>(options, out JsonTypeInfo<global::Telronex.Core.Brain.ImproveIn> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Brain.ImproveIn>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Telronex.Core.Brain.ImproveIn((string)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4]),
                    PropertyMetadataInitializer = _ => ImproveInPropInit(options),
                    ConstructorParameterMetadataInitializer = ImproveInCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.ImproveIn).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)], modifiers: null)!,
                    SerializeHandler = ImproveInSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Brain.ImproveIn>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
