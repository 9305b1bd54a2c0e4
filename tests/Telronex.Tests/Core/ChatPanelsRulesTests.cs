using Telronex.Core.Chat;

namespace Telronex.Tests.Core;

// How a reply's panel and app-action strings are read, and which screen an "open=" names (J37).
public class ChatPanelsRulesTests
{
    /// <summary>
    /// The kind is trimmed and lower-cased, and "pc_" is dropped. "lang_" splits off the code. An
    /// unknown action, an unknown language, or "open=" with no value gives null.
    /// </summary>
    [Theory]
    [InlineData(" Dark_On ", "dark_on", "")]
    [InlineData("font_reset", "font_reset", "")]
    [InlineData("open= Billing", "open", "billing")]
    [InlineData("avatar=static/avatars/gallery/3.png", "avatar", "static/avatars/gallery/3.png")]
    [InlineData("conv=+351 912", "conv", "+351 912")]
    [InlineData("pc_folder_add", "folder_add", "")]
    [InlineData("pc_folder_remove= Docs", "folder_remove", "Docs")]
    [InlineData("lang_es", "lang", "es")]
    [InlineData("lang_xx", null, null)]                                   // a language the program doesn't have
    [InlineData("open=", null, null)]
    [InlineData("reboot", null, null)]
    public void AppActions(string raw, string? kind, string? value) =>
        Assert.Equal(kind is null ? null : (kind, value!), ChatPanels.App(raw));

    [Theory]
    [InlineData("product_photos= Queso fresco", "product_photos", "Queso fresco")]
    [InlineData(" Voices", "voices", "")]
    public void PanelsAreKindAndValue(string raw, string kind, string value) =>
        Assert.Equal((kind, value), ChatPanels.Parse(raw));

    /// <summary>
    /// Aliases map to the same screen. "#" adds a record only when a numeric id follows. Names
    /// match in any case. "gallery" comes back as a name, not a path, and an unknown name gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("billing", "/billing")]
    [InlineData("crm_leads#42", "/activity/leads/42")]                     // an alias, with a record
    [InlineData("leads#abc", "/activity/leads")]                          // not a record id: the section
    [InlineData("Meetings", "/reunioes")]
    [InlineData("gallery", "gallery")]
    [InlineData("nowhere", null)]
    public void ScreenTargets(string value, string? path) => Assert.Equal(path, ChatScreens.Target(value));
}
