#nullable enable annotations
#pragma warning disable CS0612, CS0618, CS1591, SYSLIB1223, SYSLIB1224
namespace Telronex.Core.Crm
{
    /// <summary>
    /// Provides a <see cref="System.Text.Json.Serialization.JsonSerializerContext"/> instance backed with statically generated source metadata for all or a subset of types the source generator encountered in user code.
    /// </summary>
    internal sealed partial class ActivityAJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LeadBySessionPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int64>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadBySession),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadBySession)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadBySession).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Int64>), global::System.Type.EmptyTypes, null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadBySession),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadBySession)obj).Saved,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Saved",
                JsonPropertyName = "saved",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadBySession).GetProperty("Saved", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadBySession),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadBySession)obj).NeedsContact,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NeedsContact",
                JsonPropertyName = "needs_contact",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadBySession).GetProperty("NeedsContact", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void LeadBySessionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Telronex.Core.Crm.LeadBySession? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_id);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Id, this.NullableInt64);

            writer.WriteBoolean(PropName_saved, value.Saved);
            writer.WriteBoolean(PropName_needs_contact, value.NeedsContact);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LeadBySessionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(global::System.Nullable<global::System.Int64>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Saved",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "NeedsContact",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };

        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadDetail> LeadDetail
        {
            get => this._LeadDetail ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadDetail>)this.Options.GetTypeInfo(typeof(global::Telronex.Core.Crm.LeadDetail));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadDetail> Create_LeadDetail(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Crm.LeadDetail>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadDetail> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telronex.Core.Crm.LeadDetail> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telronex.Core.Crm.LeadDetail>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object?[] args) => new global::Telronex.Core.Crm.LeadDetail((global::Telronex.Core.Crm.Lead)args[0]!, (global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadTask>?)args[1], (global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadMeeting>?)args[2], (global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadBooking>?)args[3], (global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadSale>?)args[4]),
                    PropertyMetadataInitializer = _ => LeadDetailPropInit(options),
                    ConstructorParameterMetadataInitializer = LeadDetailCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadDetail).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::Telronex.Core.Crm.Lead), typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadTask>), typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadMeeting>), typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadBooking>), typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadSale>) }, null),
                    SerializeHandler = LeadDetailSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Crm.LeadDetail>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LeadDetailPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Telronex.Core.Crm.Lead?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadDetail),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadDetail)obj).Lead,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Lead",
                JsonPropertyName = "lead",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadDetail).GetProperty("Lead", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Telronex.Core.Crm.Lead), global::System.Type.EmptyTypes, null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadTask>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadDetail),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadDetail)obj).Tasks,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tasks",
                JsonPropertyName = "tasks",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadDetail).GetProperty("Tasks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadTask>), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadMeeting>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadDetail),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadDetail)obj).Meetings,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Meetings",
                JsonPropertyName = "meetings",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadDetail).GetProperty("Meetings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadMeeting>), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadBooking>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadDetail),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadDetail)obj).Bookings,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bookings",
                JsonPropertyName = "bookings",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadDetail).GetProperty("Bookings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadBooking>), global::System.Type.EmptyTypes, null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadSale>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadDetail),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadDetail)obj).Sales,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sales",
                JsonPropertyName = "sales",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadDetail).GetProperty("Sales", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadSale>), global::System.Type.EmptyTypes, null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void LeadDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Telronex.Core.Crm.LeadDetail? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_lead);
            this.LeadSerializeHandler(writer, value.Lead);

            writer.WritePropertyName(PropName_tasks);
            this.ListLeadTaskSerializeHandler(writer, value.Tasks);

            writer.WritePropertyName(PropName_meetings);
            this.ListLeadMeetingSerializeHandler(writer, value.Meetings);

            writer.WritePropertyName(PropName_bookings);
            this.ListLeadBookingSerializeHandler(writer, value.Bookings);

            writer.WritePropertyName(PropName_sales);
            this.ListLeadSaleSerializeHandler(writer, value.Sales);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LeadDetailCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Lead",
                ParameterType = typeof(global::Telronex.Core.Crm.Lead),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Tasks",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadTask>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Meetings",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadMeeting>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Bookings",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadBooking>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Sales",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Telronex.Core.Crm.LeadSale>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
        };

        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadEnrich> LeadEnrich
        {
            get => this._LeadEnrich ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadEnrich>)this.Options.GetTypeInfo(typeof(global::Telronex.Core.Crm.LeadEnrich));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadEnrich> Create_LeadEnrich(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Crm.LeadEnrich>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadEnrich> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telronex.Core.Crm.LeadEnrich> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telronex.Core.Crm.LeadEnrich>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object?[] args) => new global::Telronex.Core.Crm.LeadEnrich((bool)args[0]!, (global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>?)args[1]),
                    PropertyMetadataInitializer = _ => LeadEnrichPropInit(options),
                    ConstructorParameterMetadataInitializer = LeadEnrichCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadEnrich).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(bool), typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>) }, null),
                    SerializeHandler = LeadEnrichSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Telronex.Core.Crm.LeadEnrich>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LeadEnrichPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadEnrich),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadEnrich)obj).Ok,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = "ok",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadEnrich).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Telronex.Core.Crm.LeadEnrich),
                Converter = null,
                Getter = static obj => ((global::Telronex.Core.Crm.LeadEnrich)obj).Changed,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Changed",
                JsonPropertyName = "changed",
                AttributeProviderFactory = static () => typeof(global::Telronex.Core.Crm.LeadEnrich).GetProperty("Changed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void LeadEnrichSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Telronex.Core.Crm.LeadEnrich? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_ok, value.Ok);

            writer.WritePropertyName(PropName_changed);
            this.DictionaryStringJsonElementSerializeHandler(writer, value.Changed);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LeadEnrichCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Ok",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Changed",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
        };

        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadList> LeadList
        {
            get => this._LeadList ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telronex.Core.Crm.LeadList>)this.Options.GetTypeInfo(typeof(global::Telronex.Core.Crm.LeadList));
        }
    }
}
#pragma warning restore CS0612, CS0618, CS1591, SYSLIB1223, SYSLIB1224
