#pragma warning disable CS8618, CS0618

namespace Telronex.Core.Billing
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    [JsonSerializable(typeof(global::Telronex.Core.Billing.BillStatus))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.BillUsage))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.InvoicesOut))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.PayMethods))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.Plans))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.Packs))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.PayOptionsOut))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.Quote))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.CheckoutOut))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.OrderStatusOut))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.CancelOut))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.ProfileBillingOut))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.Statement))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.RefundCheck))]
    [JsonSerializable(typeof(global::Telronex.Core.Billing.RefundResult))]
    [JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    internal sealed partial class BillJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Telronex.Core.Billing.PayOptionsOut> _PayOptionsOut;
        private JsonTypeInfo<global::Telronex.Core.Billing.Plan> _Plan;
        private JsonTypeInfo<global::Telronex.Core.Billing.PlanPrice> _PlanPrice;
        private JsonTypeInfo<global::Telronex.Core.Billing.Plans> _Plans;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_trial_days;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_id;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_price;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_options;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_name;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_interactions;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_card_trial;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_monthly;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_yearly;

        public JsonTypeInfo<global::Telronex.Core.Billing.PayOption> PayOption { get; }

        public JsonTypeInfo<global::Telronex.Core.Billing.TeamPlan> TeamPlan { get; }

        private static JsonParameterInfoValues[] PayOptionCtorParamInit()
        {
            return new JsonParameterInfoValues[4]
            {
                new JsonParameterInfoValues
                {
                    Name = "Provider",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "Method",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Prepaid",
                    ParameterType = typeof(bool),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "Charge",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true
                }
            };
        }

        public JsonTypeInfo<global::Telronex.Core.Billing.PayOptionsOut> PayOptionsOut
        {
            get
            {
                return _PayOptionsOut ?? (_PayOptionsOut = (JsonTypeInfo<global::Telronex.Core.Billing.PayOptionsOut>)(object)Options.GetTypeInfo(typeof(global::Telronex.Core.Billing.PayOptionsOut)));
            }
        }

        private JsonTypeInfo<global::Telronex.Core.Billing.PayOptionsOut> Create_PayOptionsOut(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Billing.PayOptionsOut>(options, out var jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Telronex.Core.Billing.PayOptionsOut> objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Billing.PayOptionsOut>
                {
                    ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::Telronex.Core.Billing.PayOptionsOut((global::System.Collections.Generic.List<global::Telronex.Core.Billing.PayOption>)args[0])),
                    PropertyMetadataInitializer = ((JsonSerializerContext _) => PayOptionsOutPropInit(options)),
                    ConstructorParameterMetadataInitializer = PayOptionsOutCtorParamInit,
                    ConstructorAttributeProviderFactory = delegate
                    {
                        return typeof(PayOptionsOut).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[1] { typeof(System.Collections.Generic.List<PayOption>) }, null);
                    },
                    SerializeHandler = PayOptionsOutSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PayOptionsOutPropInit(JsonSerializerOptions options)
        {
            return new JsonPropertyInfo[1]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Telronex.Core.Billing.PayOption>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.PayOptionsOut),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.PayOptionsOut)obj).Options),
                    Setter = ((object obj, global::System.Collections.Generic.List<global::Telronex.Core.Billing.PayOption> value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Options",
                    JsonPropertyName = "options",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(PayOptionsOut).GetProperty("Options", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Collections.Generic.List<PayOption>), Array.Empty<Type>(), null);
                    }
                })
            };
        }

        private void PayOptionsOutSerializeHandler(Utf8JsonWriter writer, PayOptionsOut value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_options);
            ListPayOptionSerializeHandler(writer, value.Options);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PayOptionsOutCtorParamInit()
        {
            return new JsonParameterInfoValues[1]
            {
                new JsonParameterInfoValues
                {
                    Name = "Options",
                    ParameterType = typeof(System.Collections.Generic.List<PayOption>),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true
                }
            };
        }

        public JsonTypeInfo<global::Telronex.Core.Billing.Plan> Plan
        {
            get
            {
                return _Plan ?? (_Plan = (JsonTypeInfo<global::Telronex.Core.Billing.Plan>)(object)Options.GetTypeInfo(typeof(global::Telronex.Core.Billing.Plan)));
            }
        }

        private JsonTypeInfo<global::Telronex.Core.Billing.Plan> Create_Plan(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Billing.Plan>(options, out var jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Telronex.Core.Billing.Plan> objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Billing.Plan>
                {
                    ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::Telronex.Core.Billing.Plan((string)args[0], (string)args[1], (double)args[2], (int)args[3], (bool)args[4], (int)args[5])),
                    PropertyMetadataInitializer = ((JsonSerializerContext _) => PlanPropInit(options)),
                    ConstructorParameterMetadataInitializer = PlanCtorParamInit,
                    ConstructorAttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[6]
                        {
                            typeof(string),
                            typeof(string),
                            typeof(double),
                            typeof(int),
                            typeof(bool),
                            typeof(int)
                        }, null);
                    },
                    SerializeHandler = PlanSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PlanPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.Plan),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.Plan)obj).Id),
                    Setter = ((object obj, string value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Id",
                    JsonPropertyName = "id",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null);
                    }
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.Plan),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.Plan)obj).Name),
                    Setter = ((object obj, string value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Name",
                    JsonPropertyName = "name",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null);
                    }
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.Plan),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.Plan)obj).Price),
                    Setter = ((object obj, double value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Price",
                    JsonPropertyName = "price",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetProperty("Price", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), Array.Empty<Type>(), null);
                    }
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.Plan),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.Plan)obj).Interactions),
                    Setter = ((object obj, int value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Interactions",
                    JsonPropertyName = "interactions",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetProperty("Interactions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), Array.Empty<Type>(), null);
                    }
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.Plan),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.Plan)obj).CardTrial),
                    Setter = ((object obj, bool value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "CardTrial",
                    JsonPropertyName = "card_trial",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetProperty("CardTrial", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), Array.Empty<Type>(), null);
                    }
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.Plan),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.Plan)obj).TrialDays),
                    Setter = ((object obj, int value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "TrialDays",
                    JsonPropertyName = "trial_days",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(Plan).GetProperty("TrialDays", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), Array.Empty<Type>(), null);
                    }
                })
            };
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        private void PlanSerializeHandler(Utf8JsonWriter writer, Plan value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteNumber(PropName_price, value.Price);
            writer.WriteNumber(PropName_interactions, value.Interactions);
            writer.WriteBoolean(PropName_card_trial, value.CardTrial);
            writer.WriteNumber(PropName_trial_days, value.TrialDays);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PlanCtorParamInit()
        {
            return new JsonParameterInfoValues[6]
            {
                new JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Price",
                    ParameterType = typeof(double),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "Interactions",
                    ParameterType = typeof(int),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "CardTrial",
                    ParameterType = typeof(bool),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "TrialDays",
                    ParameterType = typeof(int),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                }
            };
        }

        public JsonTypeInfo<global::Telronex.Core.Billing.PlanPrice> PlanPrice
        {
            get
            {
                return _PlanPrice ?? (_PlanPrice = (JsonTypeInfo<global::Telronex.Core.Billing.PlanPrice>)(object)Options.GetTypeInfo(typeof(global::Telronex.Core.Billing.PlanPrice)));
            }
        }

        private JsonTypeInfo<global::Telronex.Core.Billing.PlanPrice> Create_PlanPrice(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Billing.PlanPrice>(options, out var jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Telronex.Core.Billing.PlanPrice> objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Billing.PlanPrice>
                {
                    ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::Telronex.Core.Billing.PlanPrice((double)args[0], (double)args[1])),
                    PropertyMetadataInitializer = ((JsonSerializerContext _) => PlanPricePropInit(options)),
                    ConstructorParameterMetadataInitializer = PlanPriceCtorParamInit,
                    ConstructorAttributeProviderFactory = delegate
                    {
                        return typeof(PlanPrice).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[2]
                        {
                            typeof(double),
                            typeof(double)
                        }, null);
                    },
                    SerializeHandler = PlanPriceSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PlanPricePropInit(JsonSerializerOptions options)
        {
            return new JsonPropertyInfo[2]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.PlanPrice),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.PlanPrice)obj).Monthly),
                    Setter = ((object obj, double value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Monthly",
                    JsonPropertyName = "monthly",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(PlanPrice).GetProperty("Monthly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), Array.Empty<Type>(), null);
                    }
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Telronex.Core.Billing.PlanPrice),
                    Converter = null,
                    Getter = ((object obj) => ((global::Telronex.Core.Billing.PlanPrice)obj).Yearly),
                    Setter = ((object obj, double value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.")),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Yearly",
                    JsonPropertyName = "yearly",
                    AttributeProviderFactory = delegate
                    {
                        return typeof(PlanPrice).GetProperty("Yearly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), Array.Empty<Type>(), null);
                    }
                })
            };
        }

        private void PlanPriceSerializeHandler(Utf8JsonWriter writer, PlanPrice value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_monthly, value.Monthly);
            writer.WriteNumber(PropName_yearly, value.Yearly);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PlanPriceCtorParamInit()
        {
            return new JsonParameterInfoValues[2]
            {
                new JsonParameterInfoValues
                {
                    Name = "Monthly",
                    ParameterType = typeof(double),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "Yearly",
                    ParameterType = typeof(double),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                }
            };
        }

        public JsonTypeInfo<global::Telronex.Core.Billing.Plans> Plans
        {
            get
            {
                return _Plans ?? (_Plans = (JsonTypeInfo<global::Telronex.Core.Billing.Plans>)(object)Options.GetTypeInfo(typeof(global::Telronex.Core.Billing.Plans)));
            }
        }

        private JsonTypeInfo<global::Telronex.Core.Billing.Plans> Create_Plans(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telronex.Core.Billing.Plans>(options, out var jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Telronex.Core.Billing.Plans> objectInfo = new JsonObjectInfoValues<global::Telronex.Core.Billing.Plans>
                {
                    ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::Telronex.Core.Billing.Plans((string)args[0], (global::System.Collections.Generic.List<global::Telronex.Core.Billing.Plan>)args[1], (global::System.Collections.Generic.List<global::Telronex.Core.Billing.TeamPlan>)args[2], (int?)args[3], (string)args[4])),
                    PropertyMetadataInitializer = ((JsonSerializerContext _) => PlansPropInit(options)),
                    ConstructorParameterMetadataInitializer = PlansCtorParamInit,
                    ConstructorAttributeProviderFactory = delegate
                    {
                        return typeof(Plans).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[5]
                        {
                            typeof(string),
                            typeof(System.Collections.Generic.List<Plan>),
                            typeof(System.Collections.Generic.List<TeamPlan>),
                            typeof(int?),
                            typeof(string)
                        }, null);
                    },
                    SerializeHandler = PlansSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
