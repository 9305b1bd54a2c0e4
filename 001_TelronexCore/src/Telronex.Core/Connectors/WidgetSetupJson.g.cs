namespace Telronex.Core.Connectors
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Telronex.Core.Connectors.WidgetDetect))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Telronex.Core.Connectors.WidgetInstallOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Telronex.Core.Connectors.WidgetInstallProgress))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Telronex.Core.Connectors.WidgetActiveOut))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    internal sealed partial class WidgetSetupJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
