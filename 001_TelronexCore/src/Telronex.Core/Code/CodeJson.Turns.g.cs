#pragma warning disable CS8618

namespace Telronex.Core.Code;

internal sealed partial class CodeJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CodeTargetDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTargetDto),
            Converter = null,
            Getter = static obj => ((global::CodeTargetDto)obj).Kind,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = "kind",
            AttributeProviderFactory = static () => typeof(global::CodeTargetDto).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTargetDto),
            Converter = null,
            Getter = static obj => ((global::CodeTargetDto)obj).DeviceId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DeviceId",
            JsonPropertyName = "device_id",
            AttributeProviderFactory = static () => typeof(global::CodeTargetDto).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTargetDto),
            Converter = null,
            Getter = static obj => ((global::CodeTargetDto)obj).Folder,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Folder",
            JsonPropertyName = "folder",
            AttributeProviderFactory = static () => typeof(global::CodeTargetDto).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTargetDto),
            Converter = null,
            Getter = static obj => ((global::CodeTargetDto)obj).Label,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Label",
            JsonPropertyName = "label",
            AttributeProviderFactory = static () => typeof(global::CodeTargetDto).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        return properties;
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private void CodeTargetDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CodeTargetDto? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_kind);
        writer.WriteStringValue(value.Kind);
        writer.WritePropertyName(PropName_device_id);
        writer.WriteStringValue(value.DeviceId);
        writer.WritePropertyName(PropName_folder);
        writer.WriteStringValue(value.Folder);
        writer.WritePropertyName(PropName_label);
        writer.WriteStringValue(value.Label);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CodeTargetDtoCtorParamInit()
        => [new()
        {
            Name = "Kind",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "DeviceId",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "Folder",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "Label",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }];

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CodeTurn> CodeTurn
    {
        get
        {
            return _CodeTurn ?? (_CodeTurn = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CodeTurn>)Options.GetTypeInfo(typeof(global::CodeTurn)));
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CodeTurn> Create_CodeTurn(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CodeTurn>(options, out var jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CodeTurn>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::CodeTurn(
                    (string)args[0],
                    (string)args[1],
                    (global::System.Collections.Generic.List<global::CodeAction>)args[2],
                    (double?)args[3],
                    (string)args[4]),
                PropertyMetadataInitializer = _ => CodeTurnPropInit(options),
                ConstructorParameterMetadataInitializer = CodeTurnCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::CodeTurn).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(string),typeof(string),typeof(global::System.Collections.Generic.List<global::CodeAction>),typeof(double?),typeof(string)], null),
                SerializeHandler = CodeTurnSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CodeTurn>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CodeTurnPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTurn),
            Converter = null,
            Getter = static obj => ((global::CodeTurn)obj).Role,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Role",
            JsonPropertyName = "role",
            AttributeProviderFactory = static () => typeof(global::CodeTurn).GetProperty("Role", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTurn),
            Converter = null,
            Getter = static obj => ((global::CodeTurn)obj).Text,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Text",
            JsonPropertyName = "text",
            AttributeProviderFactory = static () => typeof(global::CodeTurn).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::CodeAction>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTurn),
            Converter = null,
            Getter = static obj => ((global::CodeTurn)obj).Actions,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Actions",
            JsonPropertyName = "actions",
            AttributeProviderFactory = static () => typeof(global::CodeTurn).GetProperty("Actions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::CodeAction>), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTurn),
            Converter = null,
            Getter = static obj => ((global::CodeTurn)obj).Cost,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Cost",
            JsonPropertyName = "cost",
            AttributeProviderFactory = static () => typeof(global::CodeTurn).GetProperty("Cost", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTurn),
            Converter = null,
            Getter = static obj => ((global::CodeTurn)obj).Stopped,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Stopped",
            JsonPropertyName = "stopped",
            AttributeProviderFactory = static () => typeof(global::CodeTurn).GetProperty("Stopped", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CodeTurn),
            Converter = null,
            Getter = static obj => ((global::CodeTurn)obj).FromOwner,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FromOwner",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CodeTurn).GetProperty("FromOwner", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
        return properties;
    }
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private void CodeTurnSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CodeTurn value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_role);
        writer.WriteStringValue(value.Role);
        writer.WritePropertyName(PropName_text);
        writer.WriteStringValue(value.Text);
        writer.WritePropertyName(PropName_actions);
        ListCodeActionSerializeHandler(writer, value.Actions);
        writer.WritePropertyName(PropName_cost);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Cost, NullableDouble);
        writer.WritePropertyName(PropName_stopped);
        writer.WriteStringValue(value.Stopped);
        writer.WriteBoolean(PropName_FromOwner, value.FromOwner);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CodeTurnCtorParamInit()
        => [new()
        {
            Name = "Role",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "Text",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "Actions",
            ParameterType = typeof(global::System.Collections.Generic.List<global::CodeAction>),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "Cost",
            ParameterType = typeof(double?),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }, new()
        {
            Name = "Stopped",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        }];

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeAction>> ListCodeAction
    {
        get
        {
            return _ListCodeAction ?? (_ListCodeAction = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeAction>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CodeAction>)));
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeAction>> Create_ListCodeAction(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CodeAction>>(options, out var jsonTypeInfo))
        {
            var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CodeAction>>
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::CodeAction>(),
                SerializeHandler = ListCodeActionSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CodeAction>, global::CodeAction>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private void ListCodeActionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CodeAction>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            CodeActionSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeArchived>> ListCodeArchived
    {
        get
        {
            return _ListCodeArchived ?? (_ListCodeArchived = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeArchived>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CodeArchived>)));
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeArchived>> Create_ListCodeArchived(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CodeArchived>>(options, out var jsonTypeInfo))
        {
            var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CodeArchived>>
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::CodeArchived>(),
                SerializeHandler = ListCodeArchivedSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CodeArchived>, global::CodeArchived>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private void ListCodeArchivedSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CodeArchived>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            CodeArchivedSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeFile>> ListCodeFile
    {
        get
        {
            return _ListCodeFile ?? (_ListCodeFile = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeFile>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CodeFile>)));
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeFile>> Create_ListCodeFile(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CodeFile>>(options, out var jsonTypeInfo))
        {
            var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CodeFile>>
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::CodeFile>(),
                SerializeHandler = ListCodeFileSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CodeFile>, global::CodeFile>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    private void ListCodeFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CodeFile>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            CodeFileSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeProject>> ListCodeProject
    {
        get
        {
            return _ListCodeProject ?? (_ListCodeProject = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CodeProject>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CodeProject>)));
        }
    }
}
