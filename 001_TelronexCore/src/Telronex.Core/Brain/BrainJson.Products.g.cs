#nullable enable annotations

namespace Telronex.Core.Brain
{
    internal sealed partial class BrainJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProductPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            var info0Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0Values);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1Values);

            var info2Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Description,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Description",
                JsonPropertyName = "description",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2Values);

            var info3Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Price,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Price",
                JsonPropertyName = "price",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Price", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double?), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info3Values);

            var info4Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Currency,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Currency",
                JsonPropertyName = "currency",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Currency", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4Values);

            var info5Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).PaymentLink,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PaymentLink",
                JsonPropertyName = "payment_link",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("PaymentLink", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5Values);

            var info6Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Category,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Category",
                JsonPropertyName = "category",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Category", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info6Values);

            var info7Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).AiAutoOffer,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AiAutoOffer",
                JsonPropertyName = "ai_auto_offer",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("AiAutoOffer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool?), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info7Values);

            var info8Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).ImageUrl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ImageUrl",
                JsonPropertyName = "image_url",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("ImageUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info8Values);

            var info9Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Images,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Images",
                JsonPropertyName = "images",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Images", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>?>(options, info9Values);

            var info10Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).VideoUrl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VideoUrl",
                JsonPropertyName = "video_url",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("VideoUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info10Values);

            var info11Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.Product),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.Product)obj).Gallery,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Gallery",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.Product).GetProperty("Gallery", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>?>(options, info11Values);
            properties[11].IsGetNullable = false;

            return properties;
        }

        private void ProductSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Telronex.Core.Brain.Product value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_description, value.Description);
            writer.WritePropertyName(PropName_price);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Price, NullableDouble);
            writer.WriteString(PropName_currency, value.Currency);
            writer.WriteString(PropName_payment_link, value.PaymentLink);
            writer.WriteString(PropName_category, value.Category);
            writer.WritePropertyName(PropName_ai_auto_offer);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AiAutoOffer, NullableBoolean);
            writer.WriteString(PropName_image_url, value.ImageUrl);
            writer.WritePropertyName(PropName_images);
            this.ListProductImageSerializeHandler(writer, value.Images);
            writer.WriteString(PropName_video_url, value.VideoUrl);
            writer.WritePropertyName(PropName_Gallery);
            this.ListProductImageSerializeHandler(writer, value.Gallery);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProductCtorParamInit() =>
            [
                new()
                {
                    Name = "Id",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Description",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Price",
                    ParameterType = typeof(double?),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Currency",
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "PaymentLink",
                    ParameterType = typeof(string),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Category",
                    ParameterType = typeof(string),
                    Position = 6,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "AiAutoOffer",
                    ParameterType = typeof(bool?),
                    Position = 7,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "ImageUrl",
                    ParameterType = typeof(string),
                    Position = 8,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Images",
                    ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Brain.ProductImage>),
                    Position = 9,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "VideoUrl",
                    ParameterType = typeof(string),
                    Position = 10,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            ];

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Brain.ProductImage> ProductImage => this._ProductImage ?? (this._ProductImage = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Brain.ProductImage>)Options.GetTypeInfo(typeof(global::Telronex.Core.Brain.ProductImage)));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Brain.ProductImage> Create_ProductImage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Brain.ProductImage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Brain.ProductImage> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telronex.Core.Brain.ProductImage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Telronex.Core.Brain.ProductImage((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => ProductImagePropInit(options),
                    ConstructorParameterMetadataInitializer = ProductImageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.ProductImage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{ typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = this.ProductImageSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Brain.ProductImage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProductImagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.ProductImage),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.ProductImage)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.ProductImage).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0Values);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Brain.ProductImage),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Brain.ProductImage)obj).Url,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Url",
                JsonPropertyName = "url",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Brain.ProductImage).GetProperty("Url", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1Values);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void ProductImageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Telronex.Core.Brain.ProductImage value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_url, value.Url);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProductImageCtorParamInit() =>
            [
                new()
                {
                    Name = "Id",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Url",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
            ];

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Brain.ProductIn> ProductIn => this._ProductIn ?? (this._ProductIn = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Brain.ProductIn>)Options.GetTypeInfo(typeof(global::Telronex.Core.Brain.ProductIn)));
    }
}
