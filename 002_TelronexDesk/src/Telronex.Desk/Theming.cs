/*
 * Turns the design tokens into one GTK CSS stylesheet and installs it for the whole display, then
 * rebuilds it each time libadwaita switches between dark and light. Apply loads the stylesheet
 * once with the current mode and subscribes to the style manager so that Load runs again on every
 * change of its "dark" property. Load first writes one @define-color line per token color,
 * prefixed "ory_", for the chosen theme. It then appends a fixed block of rules that refer to
 * those names, to libadwaita's accent colors, to two gradient stops and to three welcome-card
 * colors. The static _provider field holds the provider that is currently installed, so each
 * rebuild removes the previous one before adding the new one. Everything here touches GTK style
 * state, so both methods are meant to run on the GTK main thread after the default display exists.
 */
using Telronex.Core.Design;
using Gdk;
using Gtk;
using Adw;

namespace Telronex.Desk;

/// <summary>
/// Loads the design tokens as GTK CSS (palette "ory" plus accent classes),
/// replaces the previous provider, and follows dark/light mode.
/// </summary>
internal static class Theming
{
    /// <summary>
    /// The CssProvider that Load last attached to the default display, or null before the first
    /// Load. Only Load reads or writes it. Keeping this reference is what allows a rebuild to
    /// remove the old stylesheet, so exactly one provider from this class is active at a time
    /// rather than dark and light rules piling up on the display.
    /// </summary>
    private static CssProvider? _provider;

    /// <summary>Applies the current theme to the whole application.</summary>
    public static void Apply(DesignTokens tokens)
    {
        // The default libadwaita StyleManager decides whether the application currently renders
        // dark. Its Dark property is the effective result of the requested color scheme and the
        // system preference, which is why the code reads Dark here instead of working out the
        // scheme itself.
        var style = StyleManager.GetDefault();
        // The initial load runs before the handler is attached, so the stylesheet already matches
        // the current mode when Apply returns. Otherwise nothing would be styled until the first
        // dark or light switch. The tokens object passed in is reused for every later reload,
        // through the closure below.
        Load(tokens, style.Dark);
        // The lambda captures both tokens and style, so every later rebuild uses the same
        // DesignTokens instance that was passed to this call. Each call to Apply attaches another
        // handler of its own.
        style.OnNotify += (_, e) =>
        {
            // The notify signal fires for every StyleManager property that changes, not only for
            // dark mode. This name check limits rebuilding to changes of the "dark" property, the
            // only one that affects which palette Load emits. Load then reads style.Dark again, so
            // the new value of the property is used rather than a value captured earlier.
            if (e.Pspec.GetName() == "dark")
                Load(tokens, style.Dark);
        };
    }

    private static void Load(DesignTokens tokens, bool dark)
    {
        // Chooses which palette column tokens.Color reads for every name. The same flag also
        // selects the hard-coded welcome-card colors further down, so all parts of one stylesheet
        // describe the same mode.
        var theme = dark ? Theme.Dark : Theme.Light;
        // One builder collects both the generated @define-color lines and the constant rule block.
        // That lets them be loaded as a single stylesheet in one provider, and the rules can see
        // the color names defined above them.
        var sb = new System.Text.StringBuilder();
        // Emits one line per token name, turning each hyphen into an underscore for the GTK color
        // name. For example, a token "accent-soft" with value "#8b88ff" becomes "@define-color
        // ory_accent_soft #8b88ff;", which rules such as .ory-soft use as @ory_accent_soft. The
        // color text is inserted as given, so it must already be a valid GTK CSS color expression.
        // Names that differ only by hyphen versus underscore map to the same GTK name.
        foreach (var name in tokens.ColorNames)
            sb.AppendLine($"@define-color ory_{name.Replace('-', '_')} {tokens.Color(theme, name)};");

        // The first stop of the chat gradient. It is spliced as plain text into several
        // linear-gradient(135deg, g0, g1) rules, such as .ory-ring, .ory-grad-band, .ory-send,
        // .ory-owner-bubble, .ory-lb-go and .ory-grad-button. If ChatGradient is empty, this
        // indexing throws before any CSS is built or any provider is touched.
        string g0 = tokens.ChatGradient[0];
        // The index from the end takes the last stop, whatever the gradient's length, so any stops
        // in between are not used by these rules. With a single entry, g0 and g1 are the same
        // value and the gradient draws as one flat color. With three entries, such as a, b, c, the
        // rules use a and c.
        string g1 = tokens.ChatGradient[^1];
        // Welcome card colors depend on the surface
        var e = dark ? "#1d1e26" : "#ffffff";
        // The title color for the welcome card, spliced into .ory-wc-title. It follows the same
        // dark flag as the card background e on the line above: a near-white title on the dark
        // card, and a near-black title on the white card in light mode. These values are literals
        // and do not come from the token palette.
        var f = dark ? "#f2f3f7" : "#14151a";
        // A secondary text color for the welcome card body, used only by .ory-wc-body. It gives a
        // muted grey on either background, chosen by the same dark flag, so the body reads as less
        // prominent than the title from f.
        var g = dark ? "#a4a8b8" : "#5d6170";
        // Map libadwaita's accent to the palette's primary color
        sb.AppendLine(
            "@define-color accent_bg_color @ory_primary;\r\n" +
            "@define-color accent_color @ory_primary;\r\n" +
            ":root { --accent-bg-color: @ory_primary; --accent-color: @ory_primary; --accent-fg-color: #ffffff; }\r\n" +
            "window.ory, .ory-page { background-color: @ory_bg; color: @ory_text; font-family: \"Segoe UI\", \"Cantarell\", \"Inter\", sans-serif; }" +
            ".ory-title { font-size: 30px; font-weight: 700; color: @ory_text; }" +
            ".ory-sub, .ory-text2 { color: @ory_text2; }" +
            ".ory-muted { color: @ory_muted; font-size: 13px; }" +
            ".ory-muted2 { color: @ory_muted2; font-size: 13.5px; }" +
            ".ory-small { color: @ory_muted; font-size: 12px; }" +
            ".ory-tiny { color: @ory_muted3; font-size: 11px; }" +
            ".ory-error { color: @ory_danger; font-size: 13px; }" +
            // Status lines: notice in amber, live text in the text color
            ".ory-nano-notice { color: #f59e0b; font-size: 12px; font-weight: 600; }" +
            ".ory-nano-live { color: @ory_text; font-size: 16px; }" +
            ".ory-h1 { font-size: 21px; font-weight: 700; color: @ory_text; }" +
            ".ory-chip { background-color: @ory_card; border: 1px solid @ory_border; border-radius: 12px; padding: 10px 16px; color: @ory_muted; }" +
            $".ory-ring {{ background-image: linear-gradient(135deg, {g0}, {g1}); border-radius: 999px; padding: 4px; }}" +
            ".ory-avatar { border-radius: 999px; background-color: @ory_card; }" +
            ".ory-login-card { border: 1px solid @ory_card; border-radius: 18px; }" +
            ".ory-demo-side { border-left: 1px solid @ory_card; }" +
            ".ory-demo { background-color: @ory_card_b; border-radius: 18px; padding: 16px; }" +
            ".ory-social { min-height: 42px; border-radius: 10px; background: @ory_card; border: 1px solid @ory_border; color: @ory_text; font-size: 14px; box-shadow: none; }" +
            ".ory-social:hover { background: @ory_card_c; }" +
            ".ory-field { min-height: 42px; border-radius: 10px; background: @ory_bg; border: 1px solid @ory_border; color: @ory_text; font-size: 14px; padding: 0 12px; }" +
            ".ory-primary { min-height: 44px; border-radius: 10px; background: @ory_primary; color: #ffffff; font-weight: 700; font-size: 15px; box-shadow: none; }" +
            ".ory-primary:hover { background: shade(@ory_primary, 1.08); }" +
            ".ory-link { color: @ory_link; padding: 0 2px; min-height: 0; }" +
            ".ory-link-muted { color: @ory_muted; font-size: 13px; }" +
            ".ory-line { background-color: @ory_card; min-height: 1px; }" +
            // file chip with download button
            ".ory-ok { color: @ory_ok; }" +
            ".ory-ok-text { color: @ory_ok; font-size: 13px; }" +
            ".ory-file-chip { background: @ory_card; border: 1px solid @ory_border; border-radius: 14px; padding: 9px 14px; box-shadow: none; }" +
            ".ory-file-icon { color: #15803d; }" +
            ".ory-file-name { font-size: 13px; font-weight: 600; color: @ory_text; }" +
            ".ory-file-dl { color: @ory_muted; min-width: 0; min-height: 0; padding: 4px 6px; }" +
            // chat toast
            ".ory-chat-toast { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; padding: 12px 16px; border-radius: 14px; box-shadow: 0 12px 34px rgba(20,16,60,0.35); }" +
            ".ory-chat-toast-text { font-size: 14px; font-weight: 600; color: #ffffff; }" +
            // send button in stop state
            ".ory-send.stop { background-image: none; background-color: #e24b4a; }" +
            ".ory-stop-square { min-width: 8px; min-height: 8px; border-radius: 2px; background-color: #ffffff; }" +
            ".ory-pv-search { background: @ory_bg; border: 1px solid @ory_border; border-radius: 8px; padding: 8px 10px; font-size: 13.8px; min-height: 0; }" +
            "popover.ory-plusmenu > contents { background-color: #131a28; border: 1px solid #2a3650; border-radius: 16px; padding: 6px; min-width: 210px; box-shadow: 0 12px 32px rgba(15,23,42,0.16); }" +
            ".ory-plus-item { padding: 11px 12px; border-radius: 10px; font-size: 14px; font-weight: 400; color: #e5e7eb; }" +
            ".ory-plus-item:hover { background-color: #1c2639; }" +
            ".ory-plus-icon { color: #5b57e0; }" +
            // intro: fade overlay
            ".ory-intro-fade { background-image: linear-gradient(to bottom, alpha(@ory_bg, 0) 0%, alpha(@ory_bg, 0.69) 55%, @ory_bg 100%); }" +
            // intro: round sound button and start button
            ".ory-intro-sound { min-width: 40px; min-height: 40px; padding: 0; border-radius: 999px; background: rgba(16,21,38,0.40); color: #ffffff; box-shadow: none; }" +
            ".ory-intro-start { min-width: 200px; border-radius: 999px; padding: 13px 34px; font-size: 15px; font-weight: 700; color: #ffffff; box-shadow: 0 10px 26px rgba(47,107,255,0.30);\r\n" +
            "  background-image: linear-gradient(90deg, #11A3A3 0%, #2F6BFF 50%, #7B3BF5 100%); }" +
            // onboarding steps
            ".ory-onb-title { font-size: 34px; font-weight: 700; color: @ory_text; }" +
            ".ory-onb-sub { font-size: 16px; color: @ory_muted; }" +
            ".ory-onb-label { font-size: 13.5px; font-weight: 600; color: @ory_text2; }" +
            ".ory-onb-help { font-size: 12.5px; color: @ory_muted; }" +
            ".ory-onb-err { font-size: 14px; color: @ory_danger; }" +
            ".ory-onb-legal { font-size: 12px; color: @ory_muted2; }" +
            ".ory-onb-field { min-height: 44px; border-radius: 10px; font-size: 15px; }" +
            ".ory-onb-card { border-radius: 16px; background: @ory_card; border: 1.5px solid @ory_border; padding: 22px 20px; box-shadow: none; }" +
            ".ory-onb-card.small { border-radius: 12px; padding: 12px 14px; }" +
            ".ory-onb-card.on { border: 2px solid @ory_accent; }" +
            ".ory-onb-card-name { font-size: 18px; font-weight: 700; color: @ory_text; }" +
            ".ory-onb-card.small .ory-onb-card-name { font-size: 15px; }" +
            ".ory-onb-card-hint { font-size: 14px; font-weight: 400; color: @ory_muted; }" +
            ".ory-onb-icon { color: @ory_accent_soft; }" +
            ".ory-onb-dot { min-width: 8px; min-height: 8px; border-radius: 4px; background-color: @ory_border3; }" +
            ".ory-onb-dot.done { background-color: @ory_accent_soft; }" +
            ".ory-onb-dot.on { min-width: 26px; background-color: @ory_accent; }" +
            ".ory-onb-next { border-radius: 999px; padding: 12px 22px; font-weight: 700; font-size: 15px; background: @ory_accent; color: #ffffff; box-shadow: none; }" +
            ".ory-onb-back { font-weight: 600; font-size: 15px; color: @ory_muted; }" +
            // chat bubbles
            ".ory-bubble-in { background-color: @ory_card; color: @ory_text; border-radius: 10px; padding: 9px 14px; }" +
            ".ory-bubble-out { background-color: #005c4b; color: #ffffff; border-radius: 10px; padding: 9px 14px; }" +
            // waveform bars
            ".ory-bar { background-color: rgba(255,255,255,0.8); border-radius: 2px; min-width: 3px; }" +
            $".ory-grad-band {{ background-image: linear-gradient(135deg, {g0}, {g1}); border-radius: 24px 24px 0 0; }}" +
            ".ory-welcome-avatar { border: 4px solid @ory_bg; }" +
            ".ory-brand { color: #7B3BF5; font-weight: 800; letter-spacing: 1px; font-size: 13px; }" +
            ".ory-welcome-title { font-size: 22px; font-weight: 700; color: @ory_text; }" +
            ".ory-welcome-text { font-size: 15px; color: @ory_muted; }" +
            ".ory-rail { background-color: @ory_bg; border-right: 1px solid @ory_border; }" +
            ".ory-rail-item { min-width: 51px; min-height: 38px; padding: 0; margin-bottom: 2px; border-radius: 9px; background: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-rail-item.active { background-color: @ory_card; color: @ory_link; }" +
            ".ory-topbar { padding: 12px 22px; border-bottom: 1px solid @ory_border; }" +
            ".ory-clock-label { color: #8ea2ff; font-size: 14px; }" +
            ".ory-clock { color: @ory_text; font-weight: 700; font-size: 14px; }" +
            ".ory-accent { color: @ory_accent; }" +
            // underlined links in labels
            "label.ory-leadlink link { color: @ory_accent; text-decoration: underline; }" +
            ".ory-round { min-width: 44px; min-height: 44px; padding: 0; border-radius: 999px; background-color: @ory_card; color: @ory_muted; box-shadow: none; }" +
            ".ory-round.ory-sun { color: @ory_link; }" +
            ".ory-bell-badge { background-color: #0e7490; color: #ffffff; font-size: 10px; font-weight: 700; border-radius: 999px; padding: 0 5px; }" +
            ".ory-pill { border: 1px solid @ory_border2; border-radius: 999px; padding: 6px 14px; color: @ory_muted; }" +
            ".ory-upgrade { border: 1px solid @ory_text; border-radius: 999px; padding: 6px 22px; background: none; color: @ory_text; font-weight: 700; box-shadow: none; }" +
            ".ory-account { background-color: @ory_card; border-radius: 999px; padding: 5px 14px 5px 5px; }" +
            ".ory-initial { background-color: #4561d5; color: #ffffff; font-weight: 700; border-radius: 999px; min-width: 34px; min-height: 34px; }" +
            ".ory-bolt { color: #facc15; }" +
            ".ory-credits { color: @ory_link; font-weight: 700; }" +
            ".ory-tabs { border-bottom: 1px solid @ory_border2; }" +
            ".ory-tab { font-weight: 400; background: none; box-shadow: none; border-radius: 0; padding: 12px 0; color: @ory_muted; font-size: 13px; border-bottom: 2px solid transparent; }" +
            ".ory-tab.active { color: @ory_link; border-bottom-color: @ory_link; }" +
            ".ory-sidebar { padding: 15px 10px 0 10px; border-right: 1px solid @ory_border; }" +
            ".ory-drawer { background-color: @ory_bg; }" +
            ".ory-ai-name { font-size: 15px; font-weight: 700; color: @ory_text; }" +
            ".ory-online { background-color: #22c55e; border-radius: 999px; min-width: 7px; min-height: 7px; }" +
            ".ory-online-big { background-color: #22c55e; border-radius: 999px; min-width: 14px; min-height: 14px; border: 2px solid @ory_bg; }" +
            ".ory-newchat { min-height: 40px; border-radius: 12px; background-color: @ory_card; border: 1px solid @ory_border2; padding: 0 13px; color: @ory_text; font-weight: 600; font-size: 14px; box-shadow: none; }" +
            ".ory-side-item { font-weight: 400; min-height: 34px; padding: 0 8px 0 10px; border-radius: 8px; background: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-side-item:hover { background-color: @ory_card; }" +
            ".ory-side-text { color: @ory_text2; font-size: 13.5px; }" +
            ".ory-badge { background-color: @ory_badge_bg; color: @ory_badge_fg; font-size: 11px; font-weight: 700; border-radius: 10px; padding: 0 6px; min-width: 8px; min-height: 20px; }" +
            ".ory-badge-alert { background-color: @ory_badge_alert_bg; color: @ory_badge_alert_fg; font-size: 11px; font-weight: 700; border-radius: 10px; padding: 0 6px; min-width: 8px; min-height: 20px; }" +
            ".ory-sidefoot { border-top: 1px solid @ory_border2; padding: 14px 10px; }" +
            ".ory-inter-value { color: @ory_text; font-size: 12px; font-weight: 700; }" +
            ".ory-interbar trough { min-height: 5px; border-radius: 3px; background-color: @ory_border2; }" +
            ".ory-interbar block.filled { background-image: linear-gradient(90deg, #5b6ef5, #7b3fdb); border-radius: 3px; }" +
            ".ory-interbar block.empty { background: none; }" +
            ".ory-muted-icon { color: @ory_muted; }" +
            ".ory-paneledit { min-height: 30px; border-radius: 15px; padding: 0 14px; background-color: @ory_card; border: 1px solid rgba(127,139,255,0.3); color: @ory_link; font-weight: 600; font-size: 12.5px; box-shadow: none; }" +
            ".ory-hero-text { color: @ory_muted; font-size: 15px; }" +
            ".ory-composer { min-height: 99px; border-radius: 24px; padding: 14px 12px 12px 20px; background-color: @ory_card; border: 1px solid @ory_accent; }" +
            ".ory-input, .ory-input text { background: none; color: @ory_text; font-size: 16px; }" +
            ".ory-placeholder { color: @ory_muted; font-size: 16px; }" +
            ".ory-composer-icon { min-width: 40px; min-height: 40px; padding: 0; border-radius: 999px; background-color: @ory_card_b; color: @ory_muted; box-shadow: none; }" +
            $".ory-send {{ min-width: 40px; min-height: 40px; padding: 0; border-radius: 999px; color: #ffffff; background-image: linear-gradient(135deg, {g0}, {g1}); box-shadow: none; }}" +
            ".ory-chip-pill { font-weight: 600; font-size: 13.5px; min-height: 0; border-radius: 999px; padding: 8px 14px; background-color: @ory_card; border: 1px solid @ory_border2; color: @ory_text2; box-shadow: none; }" +
            ".ory-tile { min-height: 107px; padding: 13px 15px; border-radius: 14px; background-color: @ory_tile_bg; background-image: none; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            // intro version label
            ".ory-intro-version { color: @ory_muted; font-size: 11px; opacity: 0.8; margin-top: 2px; }" +
            // conversation sidebar
            ".ory-cm-tools { margin: 6px 0 4px 0; background-color: @ory_border2; }" +
            ".ory-cm-note { color: @ory_muted; font-size: 12.5px; margin: 4px 10px 8px 10px; }" +
            // conversation list: header, day groups, rows, projects, popover menu
            ".ory-cm-top { padding: 12px 10px 4px 10px; }" +
            ".ory-cm-top-text { color: @ory_muted; font-size: 13px; font-weight: 600; }" +
            ".ory-cm-top-ch, .ory-cm-day-ch { color: @ory_muted2; }" +
            ".ory-cm-day { padding: 14px 10px 6px 10px; color: @ory_muted2; }" +
            ".ory-cm-day-text { color: @ory_muted2; font-size: 11px; font-weight: 700; letter-spacing: 0.6px; }" +
            ".ory-cm-day-n { color: @ory_muted2; font-size: 10px; font-weight: 600; opacity: 0.5; }" +
            ".ory-cm-conv { padding: 8px 6px 8px 10px; border-radius: 9px; }" +
            ".ory-cm-conv:hover { background-color: @ory_card; }" +
            ".ory-cm-conv.on { background-color: @ory_card_d; }" +
            ".ory-cm-conv-t { color: @ory_text; font-size: 13.5px; }" +
            ".ory-cm-conv.on .ory-cm-conv-t { font-weight: 600; }" +
            ".ory-cm-conv-d { color: @ory_muted; font-size: 11px; margin-top: 2px; }" +
            ".ory-cm-proj { padding: 8px 6px 8px 10px; border-radius: 9px; }" +
            ".ory-cm-proj:hover { background-color: @ory_card; }" +
            ".ory-cm-proj-ic { color: @ory_muted; }" +
            ".ory-cm-proj-l { color: @ory_text2; font-size: 13.5px; }" +
            ".ory-cm-proj-n { color: @ory_muted2; font-size: 11px; }" +
            ".ory-cm-k { min-width: 0; min-height: 0; padding: 3px 7px; border-radius: 6px; background: none; border: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-cm-k:hover { background-color: @ory_card_b; color: @ory_text_strong; }" +
            ".ory-cm-inline { min-height: 0; padding: 3px 6px; border-radius: 6px; border: 1px solid @ory_accent; font-size: 13.5px; background-color: @ory_bg; color: @ory_text; }" +
            "popover.ory-cm-pop > contents { padding: 5px; border-radius: 12px; background-color: @ory_card; border: 1px solid @ory_border2; }" +
            ".ory-cm-pop-item { padding: 9px 11px; border-radius: 8px; min-height: 0; font-size: 13.5px; font-weight: 400; color: @ory_text; }" +
            ".ory-cm-pop-item:hover { background-color: @ory_card_b; }" +
            ".ory-cm-pop-item.del, .ory-cm-pop-item.del label { color: @ory_danger; }" +
            ".ory-cm-pop-item.sure { background-color: @ory_danger_bg; }" +
            ".ory-cm-pop-ic { color: @ory_muted; }" +
            ".ory-cm-pop-item.del .ory-cm-pop-ic { color: @ory_danger; }" +
            ".ory-cm-pop-line { margin: 4px 2px; background-color: @ory_border2; }" +
            ".ory-cm-pop-entry { margin: 4px 6px 6px 6px; border-radius: 8px; font-size: 13px; background-color: @ory_bg; }" +
            ".ory-cm-toast { background-color: #111827; color: #ffffff; font-size: 13.5px; border-radius: 12px; padding: 10px 16px; }" +
            // panels
            ".ory-panel { background-color: @ory_card; border: 1px solid @ory_border2; border-radius: 16px; padding: 12px 14px; }" +
            ".ory-panel flowboxchild { padding: 0; }" +
            ".ory-panel-h { color: @ory_text_strong; font-size: 14px; font-weight: 700; margin-bottom: 10px; }" +
            ".ory-panel-sub { color: @ory_muted; font-size: 12.5px; margin-top: -4px; margin-bottom: 8px; }" +
            // avatar options, language chips, voice items
            ".ory-av-act { background-color: @ory_card_b; color: @ory_text; border: 1px solid @ory_border2; border-radius: 10px; padding: 7px 12px; font-size: 13px; font-weight: 400; min-height: 0; box-shadow: none; }" +
            ".ory-av-act:hover { border-color: @ory_accent; }" +
            ".ory-av-opt { padding: 0; min-width: 0; min-height: 0; border-radius: 999px; border: 2px solid transparent; background-color: #ffffff; box-shadow: none; }" +
            ".ory-av-opt:hover { border-color: #7b3fdb; }" +
            ".ory-av-opt.on { border-color: #22c55e; }" +
            ".ory-lchip { background-color: @ory_card_b; color: @ory_text; border: 1px solid @ory_border2; border-radius: 999px; padding: 6px 12px; font-size: 13px; font-weight: 400; min-height: 0; box-shadow: none; }" +
            ".ory-lchip.on { background-color: alpha(@ory_accent, 0.16); border-color: @ory_accent; color: @ory_text_strong; font-weight: 600; }" +
            ".ory-vi { background-color: @ory_card_b; border: 1px solid @ory_border2; border-radius: 12px; padding: 8px 10px; }" +
            ".ory-vi.on { border-color: @ory_accent; box-shadow: inset 0 0 0 1px @ory_accent; }" +
            ".ory-vplay { min-width: 34px; min-height: 34px; padding: 0; border-radius: 999px; border: none; color: #ffffff; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); box-shadow: none; }" +
            ".ory-vn-b { color: @ory_text_strong; font-size: 14px; font-weight: 700; }" +
            ".ory-vn-s { color: @ory_muted; font-size: 12px; }" +
            ".ory-vpick { border: 1px solid alpha(@ory_accent, 0.45); background: none; color: @ory_accent; border-radius: 999px; padding: 6px 12px; font-size: 13px; font-weight: 600; min-height: 0; box-shadow: none; }" +
            ".ory-vpick:hover { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; border-color: transparent; }" +
            // message media, documents and code
            ".ory-md-img { border-radius: 10px; background-color: alpha(#000000, 0.05); }" +
            ".ory-md-x { min-width: 24px; min-height: 24px; padding: 0; border-radius: 999px; border: none; background-color: alpha(#000000, 0.55); color: #ffffff; box-shadow: none; }" +
            ".ory-md-doc { border: 1px solid @ory_border2; border-radius: 10px; padding: 8px 8px 8px 10px; color: @ory_text; }" +
            ".ory-md-doc-name { color: @ory_text; font-size: 13px; }" +
            ".ory-code { background-color: alpha(#0f172a, 0.9); color: #e2e8f0; border-radius: 10px; padding: 10px 12px; font-family: monospace; font-size: 12px; margin-bottom: 8px; }" +
            ".ory-wc-b { color: @ory_text; font-size: 13px; font-weight: 600; }" +
            ".ory-wc-px { color: @ory_muted; font-size: 13px; }" +
            ".ory-fl-s { color: @ory_text; font-size: 13px; opacity: 0.8; margin-top: 4px; }" +
            ".ory-fl-r { color: @ory_text; font-size: 15px; margin-top: 8px; }" +
            ".ory-apv { margin-top: 10px; padding-top: 10px; border-top: 1px solid alpha(#7f7f7f, 0.28); }" +
            ".ory-apv-t { color: @ory_text_strong; font-size: 13.5px; font-weight: 700; }" +
            ".ory-apv-ic { color: @ory_accent; }" +
            ".ory-apv-s { color: @ory_text; font-size: 15px; margin-top: 4px; }" +
            ".ory-apv-p { color: @ory_text; font-size: 12.5px; opacity: 0.75; margin-top: 4px; }" +
            // library panel
            ".ory-lib { padding: 12px 14px; border-radius: 16px; background-color: @ory_card; border: 1px solid @ory_border2; }" +
            ".ory-lib-h { color: @ory_text_strong; font-size: 14px; font-weight: 700; }" +
            ".ory-lib-sub { color: @ory_muted; font-size: 12.5px; margin-top: -4px; margin-bottom: 8px; }" +
            ".ory-lib-chip { border: 1px solid alpha(#7f7f7f, 0.3); background: none; color: @ory_text; border-radius: 999px; padding: 5px 12px; font-size: 12.5px; min-height: 0; box-shadow: none; font-weight: 400; }" +
            ".ory-lib-chip.on { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; border-color: transparent; }" +
            // library: connect button
            ".ory-lib-conn { min-width: 34px; min-height: 34px; padding: 0; border-radius: 10px; border: 1px solid alpha(#6d3bf5, 0.25); background-color: @ory_card; color: #4f6ff5; box-shadow: none; }" +
            // library: upload button, usage bar and items
            ".ory-lib-up { border-radius: 10px; padding: 7px 12px; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; font-weight: 600; font-size: 12.5px; min-height: 0; border: none; box-shadow: none; }" +
            ".ory-lib-bar trough { min-height: 6px; border-radius: 3px; background-color: alpha(#7f7f7f, 0.18); }" +
            ".ory-lib-bar progress { min-height: 6px; border-radius: 3px; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); }" +
            ".ory-lib-bar.full progress { background-image: linear-gradient(135deg, #dc2626, #ef4444); }" +
            ".ory-lib-use { color: @ory_muted; font-size: 11.5px; margin-top: 4px; margin-bottom: 10px; }" +
            ".ory-lib-use.full { color: #dc2626; }" +
            ".ory-lib-it { border-radius: 12px; background-color: alpha(#7f7f7f, 0.08); border: 1px solid alpha(#7f7f7f, 0.18); }" +
            ".ory-lib-doc-ic { color: #15803d; }" +
            ".ory-lib-doc-pdf { color: #dc2626; }" +
            ".ory-lib-doc-name { color: @ory_text; font-size: 12px; }" +
            ".ory-lib-x { min-width: 26px; min-height: 26px; padding: 0; border-radius: 13px; background-color: alpha(#0f172a, 0.62); color: #ffffff; box-shadow: none; border: none; }" +
            ".ory-lib-ask { background-color: alpha(#0f172a, 0.9); padding: 6px; }" +
            ".ory-lib-ask-text { color: #ffffff; font-size: 11.5px; }" +
            ".ory-lib-yes { background-color: #dc2626; color: #ffffff; border-radius: 6px; padding: 3px 9px; font-size: 11.5px; min-height: 0; box-shadow: none; border: none; }" +
            ".ory-lib-no { border-radius: 6px; padding: 3px 9px; font-size: 11.5px; min-height: 0; box-shadow: none; }" +
            ".ory-lib-empty { color: @ory_text; opacity: 0.7; padding: 18px; }" +
            // voice header: name, credits indicator, upgrade button
            ".ory-vo-hd { padding: 18px 24px; }" +
            ".ory-vo-name { color: @ory_text_strong; font-size: 16px; font-weight: 700; }" +
            ".ory-vo-cred { padding: 5px 11px; border-radius: 999px; border: 1px solid @ory_border2; background-color: @ory_card; color: @ory_text_strong; font-size: 13px; font-weight: 700; margin-right: 8px; }" +
            ".ory-vo-bolt { color: #f0b429; }" +
            ".ory-vo-cred.low { border-color: #f97316; color: #c2410c; }" +
            ".ory-vo-cred.out { border-color: #ef4444; color: #dc2626; animation: ory-cred-pulse 1.6s ease-in-out infinite; }" +
            "@keyframes ory-cred-pulse { 0% { box-shadow: 0 0 0 0 alpha(#ef4444, 0.4); } 50% { box-shadow: 0 0 0 7px alpha(#ef4444, 0); } 100% { box-shadow: 0 0 0 0 alpha(#ef4444, 0.4); } }" +
            ".ory-vo-up { border: none; border-radius: 999px; padding: 6px 14px; margin-right: 10px; font-size: 13px; font-weight: 700; color: #ffffff; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); min-height: 0; box-shadow: none; }" +
            ".ory-cw-ic { background: none; border: none; color: @ory_muted; padding: 6px; border-radius: 8px; min-height: 0; min-width: 0; box-shadow: none; }" +
            ".ory-cw-ic:hover { background-color: @ory_card_b; color: @ory_text_strong; }" +
            // Conversation drag and drop zone
            ".ory-chatbody:drop(active) { box-shadow: none; outline: none; }" +
            ".ory-drop { margin: 6px; border: 2px dashed #7f8bff; border-radius: 18px; background-color: alpha(#5b6ef5, 0.12); }" +
            ".ory-drop-text { color: #4f46e5; font-weight: 700; font-size: 16px; }" +
            // page panel
            ".ory-pagepanel { border: 1px solid @ory_border2; border-radius: 14px; background-color: @ory_bg; }" +
            // disclaimer text and drawer
            ".ory-disc { font-size: 11px; color: @ory_muted2; }" +
            ".ory-dw-dim { background-color: rgba(0, 0, 0, 0.55); }" +
            ".ory-dw { background-color: @ory_bg; border-left: 1px solid @ory_border2; }" +
            ".ory-disc link { color: @ory_muted2; }" +
            ".ory-disc link:hover { color: @ory_accent; }" +
            // conversation card and chat bubbles
            ".ory-conv2 { border: 1px solid @ory_border2; border-radius: 14px; background-color: @ory_card; }" +
            ".ory-conv2-h { padding: 12px 16px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-conv2-who { font-size: 15px; font-weight: bold; color: @ory_text_strong; }" +
            ".ory-conv2-reply { padding: 10px 12px; border-top: 1px solid @ory_border2; }" +
            ".ory-conv2-in { min-height: 38px; border-radius: 20px; padding: 0 15px; background: @ory_bg; border: 1px solid @ory_border; color: @ory_text; font-size: 14px; }" +
            ".ory-cb-me, .ory-cb-th { padding: 8px 13px; border-radius: 14px; font-size: 14px; }" +
            ".ory-cb-me { color: #ffffff; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); border-bottom-right-radius: 5px; }" +
            ".ory-cb-th { color: @ory_text; background-color: @ory_card_b; border: 1px solid @ory_border2; border-bottom-left-radius: 5px; }" +
            // connections list
            ".ory-cx-search { border-radius: 10px; }" +
            ".ory-cx-hint { color: @ory_muted; font-size: 12.5px; }" +
            ".ory-cx-row { padding: 8px 10px; border: 1px solid @ory_border2; border-radius: 10px; background-color: @ory_bg2; }" +
            ".ory-cx-ic { min-width: 32px; min-height: 32px; border-radius: 8px; background-color: @ory_bg; color: @ory_text2; }" +
            ".ory-cx-m { padding: 0; min-height: 0; }" +
            ".ory-cx-name { color: @ory_text; font-size: 14px; font-weight: 600; }" +
            ".ory-cx-cat { color: @ory_muted; font-size: 12px; font-weight: 400; }" +
            ".ory-cx-st { color: @ory_muted; font-size: 12px; }" +
            ".ory-cx-st-on { color: #16a34a; font-size: 12px; font-weight: 600; }" +
            ".ory-cm-choice.ory-cx-on { background-color: @ory_accent; color: #ffffff; border-color: @ory_accent; }" +
            ".ory-cx-dot { min-width: 8px; min-height: 8px; border-radius: 4px; background-color: #22c55e; margin-right: 7px; }" +
            // WhatsApp green, starters and tiles
            ".ory-wa { color: #25d366; }" +
            ".ory-starter { padding: 14px 16px; border-radius: 16px; background-color: @ory_card; background-image: none; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-starter:hover { border-color: @ory_accent; background-color: @ory_card_b; }" +
            ".ory-starter-text { color: @ory_text; font-size: 14.5px; line-height: 1.4; }" +
            ".ory-tile:hover { border-color: @ory_accent; transform: translateY(-1px); background-color: @ory_tile_bg; }" +
            ".ory-tile-value { color: @ory_text_strong; font-size: 20px; font-weight: 700; }" +
            ".ory-tile-alert { color: @ory_danger; font-size: 11.5px; }" +
            $".ory-owner-bubble {{ background-image: linear-gradient(135deg, {g0}, {g1}); color: #ffffff; border-radius: 20px 20px 6px 20px; padding: 11px 18px; font-size: 16px; }}" +
            ".ory-bot-text { color: @ory_text; font-size: 16px; line-height: 1.56; }" +
            // markdown headings and code blocks
            ".ory-md-h { color: @ory_text_strong; font-size: 17px; font-weight: 700; line-height: 1.48; }" +
            ".ory-cb { border: 1px solid rgba(127,139,255,0.28); border-radius: 12px; background-color: rgba(127,139,255,0.07); }" +
            ".ory-cb-pre { padding: 12px 40px 12px 14px; font-family: \"Consolas\", monospace; font-size: 14.4px; line-height: 1.5; color: @ory_text; }" +
            ".ory-cb-prose { padding: 12px 40px 12px 14px; font-size: 16px; line-height: 1.6; color: @ory_text; }" +
            ".ory-cb-btn { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; border: none; border-radius: 8px; padding: 5px 10px; min-height: 0; min-width: 0; opacity: 0.95; box-shadow: none; }" +
            ".ory-cb-btn:hover { opacity: 1; }" +
            ".ory-cb-btn.ok { background-image: none; background-color: #16a34a; }" +
            ".ory-cb-btn .ory-fa { color: #ffffff; }" +
            ".ory-cb-btn-text { color: #ffffff; font-size: 11.84px; font-weight: 600; }" +
            ".ory-action { min-width: 0; min-height: 0; padding: 2px; background: none; box-shadow: none; color: @ory_muted2; }" +
            ".ory-dot { background-color: @ory_muted2; border-radius: 999px; min-width: 7px; min-height: 7px; }" +
            // tickets and messages
            ".ory-tk-badge { background-color: alpha(@ory_muted, 0.12); border-radius: 10px; padding: 1px 8px 2px 8px; font-size: 11.5px; }" +
            ".ory-tk-item { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 12px; padding: 12px 16px; box-shadow: none; }" +
            ".ory-tk-subject { font-size: 15px; font-weight: 600; }" +
            ".ory-tk-title { font-size: 21px; font-weight: 700; }" +
            ".ory-tk-emptyh { font-size: 17px; font-weight: 600; }" +
            ".ory-tk-you { font-size: 13px; font-weight: 600; }" +
            ".ory-tk-body { font-size: 14px; }" +
            ".ory-tk-msg { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 12px; padding: 12px 16px 14px 16px; }" +
            ".ory-tk-msg-admin { background-color: @ory_card_a; border: 1px solid @ory_border2; border-left: 3px solid @ory_accent; border-radius: 12px; padding: 12px 16px 14px 16px; }" +
            ".ory-go-btn { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; border: none; border-radius: 16px; padding: 9px 16px; font-size: 13px; font-weight: 600; box-shadow: none; }" +
            ".ory-crm-chip { background-color: #062d1f; color: #86efac; border: 1px solid #166534; border-radius: 16px; padding: 7px 12px; font-size: 12px; font-weight: 600; box-shadow: none; }" +
            // rich cards, files and type tags
            ".ory-rich-card { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 12px; margin: 4px 0; }" +
            ".ory-rich-file { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 12px; padding: 8px 10px; margin: 4px 0; }" +
            ".ory-rich-title { font-size: 14px; font-weight: 600; }" +
            ".ory-rich-link { color: @ory_link; background: none; border: none; box-shadow: none; font-weight: 600; }" +
            ".ory-rich-tag { min-width: 40px; min-height: 40px; border-radius: 8px; background-color: #475569; font-size: 11px; }" +
            ".ory-rich-tag-pdf { background-color: #dc2626; } .ory-rich-tag-doc { background-color: #2563eb; } .ory-rich-tag-xls, .ory-rich-tag-csv { background-color: #15803d; }" +
            ".ory-rich-tag-ppt { background-color: #ea580c; } .ory-rich-tag-img, .ory-rich-tag-game { background-color: #7c3aed; } .ory-rich-tag-zip { background-color: #a16207; }" +
            // learned items
            ".ory-learn-sec { border-left: 2px solid @ory_border; padding-left: 14px; margin-bottom: 10px; }" +
            ".ory-learn-when { font-size: 12px; font-weight: 700; color: @ory_accent_soft; }" +
            ".ory-learn-item { background-color: @ory_card; border: 1px solid @ory_border; border-radius: 10px; padding: 8px 11px; font-size: 13px; }" +
            ".ory-learn-switch { background-color: @ory_card; border: 1px solid @ory_border; border-radius: 12px; padding: 12px 14px; }" +
            // support items and free plan banner
            ".ory-sg-title { font-size: 14.4px; font-weight: 700; }" +
            ".ory-sg-count { background-color: @ory_accent; color: #ffffff; border-radius: 9px; padding: 0 7px 1px 7px; font-size: 11.5px; font-weight: 700; }" +
            ".ory-sg-item { background-color: @ory_card_b; border: 1px solid @ory_border2; border-radius: 12px; padding: 12px 14px; }" +
            ".ory-sg-reply { border: 1px solid @ory_border2; border-radius: 8px; padding: 6px; }" +
            ".ory-free-banner { background-color: #1a1408; border: 1px solid rgba(243,183,58,0.27); border-radius: 10px; padding: 14px 18px; margin-bottom: 14px; }" +
            ".ory-free-lock { color: @ory_warn; }" +
            ".ory-free-text { font-size: 14px; color: @ory_text2; }" +
            ".ory-list-on { border-color: @ory_accent; }" +
            ".ory-list-th { font-weight: 700; font-size: 12.5px; padding: 7px 10px; border-bottom: 1px solid @ory_border2; background-color: @ory_card; }" +
            ".ory-list-td { font-size: 12.5px; padding: 7px 10px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-upg-sub { color: @ory_accent_soft; font-size: 12.5px; }" +
            ".ory-imgcard { border-radius: 14px; border: 1px solid rgba(127,127,127,0.25); background-color: rgba(127,127,127,0.08); }" +
            ".ory-imgcap { padding: 10px 12px 12px 12px; font-size: 13.8px; font-weight: 600; }" +
            ".ory-filecard { padding: 10px 18px 10px 12px; border-radius: 14px; background-color: @ory_card; border: 1px solid @ory_border2; }" +
            ".ory-fileicon { border-radius: 10px; }" +
            ".ory-kit-toast { color: @ory_accent; font-weight: 600; }" +
            ".ory-pend-row { padding: 6px 8px; border-radius: 12px; background-color: @ory_chip_bg; }" +
            ".ory-pend-name { color: @ory_text; font-size: 12.5px; font-weight: 600; }" +
            ".ory-pend-thumb { border-radius: 8px; }" +
            ".ory-pend-x { min-width: 26px; min-height: 26px; padding: 0; border-radius: 999px; background-color: rgba(100,116,139,0.18); color: @ory_text; box-shadow: none; font-size: 13px; }" +
            ".ory-imgs { border-radius: 12px; }" +
            ".ory-imgs-cell { background-color: rgba(127,127,127,0.12); }" +
            ".ory-lb { background-color: rgba(11,16,26,0.88); }" +
            ".ory-lb-n { color: #ffffff; opacity: 0.85; font-size: 14px; margin: 14px 0 6px 0; min-height: 18px; }" +
            ".ory-lb-row { margin: 10px 0 18px 0; }" +
            ".ory-lb-go { border-radius: 10px; padding: 8px 16px; background-image: linear-gradient(135deg, " + g0 + ", " + g1 + "); color: #ffffff; box-shadow: none; }" +
            ".ory-lb-cl { border-radius: 10px; padding: 8px 16px; background-color: rgba(255,255,255,0.14); color: #ffffff; box-shadow: none; }" +
            ".ory-lb-nav { min-width: 48px; min-height: 48px; padding: 0; margin: 0 18px; border-radius: 999px; background-color: rgba(255,255,255,0.2); color: #ffffff; box-shadow: none; }" +
            ".ft-0ea5e9 { background-color: #0ea5e9; } .ft-e11d48 { background-color: #e11d48; } .ft-2563eb { background-color: #2563eb; }" +
            ".ft-16a34a { background-color: #16a34a; } .ft-ea580c { background-color: #ea580c; } .ft-64748b { background-color: #64748b; }" +
            ".ory-file-name { color: @ory_text; font-size: 15px; font-weight: 600; }" +
            ".ory-dm-sec { border-top: 1px solid @ory_border2; margin-top: 10px; padding: 12px 0; }" +
            ".ory-dm-title { color: @ory_section_title; font-size: 13.5px; font-weight: 600; }" +
            ".ory-dm-add { background: none; box-shadow: none; color: @ory_muted; font-size: 18px; padding: 0 8px; min-height: 0; }" +
            ".ory-dm-empty { color: @ory_section_title; font-size: 13.5px; }" +
            ".ory-dm-row { padding: 7px 8px 7px 10px; }" +
            ".ory-dm-row.on { background-color: @ory_card; }" +
            ".ory-dm-name { color: @ory_text; font-size: 13.5px; }" +
            ".ory-dm-sub { color: @ory_muted; font-size: 12.5px; }" +
            ".ory-dm-sub-req { color: @ory_link; font-size: 12.5px; }" +
            ".ory-dm-letter { background-color: @ory_primary; color: #ffffff; font-weight: 700; border-radius: 999px; }" +
            ".ory-dm-backdrop { background-color: rgba(0,0,0,0.12); }" +
            ".ory-dm-panel { background-color: @ory_bg; border-left: 1px solid @ory_border; box-shadow: -12px 0 40px rgba(0,0,0,0.18); }" +
            ".ory-dm-head { padding: 12px; border-bottom: 1px solid @ory_border; }" +
            ".ory-dm-head-name { color: @ory_text; font-size: 15px; font-weight: 700; }" +
            ".ory-dm-banner { margin: 10px 12px 0 12px; padding: 10px 12px; border-radius: 12px; background-color: @ory_card; }" +
            ".ory-dm-banner-text { color: @ory_text; font-size: 13.5px; }" +
            ".ory-dm-me { background-color: @ory_primary; color: #ffffff; border-radius: 14px 14px 5px 14px; padding: 8px 11px; }" +
            ".ory-dm-them { background-color: @ory_card; color: @ory_text; border-radius: 14px 14px 14px 5px; padding: 8px 11px; }" +
            ".ory-dm-time { font-size: 10.5px; opacity: 0.7; }" +
            ".ory-dm-foot { border-top: 1px solid @ory_border; padding: 10px 12px; }" +
            ".ory-dm-write { min-height: 40px; border-radius: 18px; padding: 0 14px; background-color: @ory_card; color: @ory_text; }" +
            // hero avatar animations
            "@keyframes ory-spin { from { transform: rotate(0deg); } to { transform: rotate(360deg); } }" +
            "@keyframes ory-breath { 0% { transform: scale(1); } 50% { transform: scale(1.05); } 100% { transform: scale(1); } }" +
            "@keyframes ory-pulse { 0% { box-shadow: 0 0 0 0 rgba(109,59,245,0.5); } 70% { box-shadow: 0 0 0 18px rgba(109,59,245,0); } 100% { box-shadow: 0 0 0 0 rgba(109,59,245,0); } }" +
            "@keyframes ory-pulse-sm { 0% { box-shadow: 0 0 0 2px @ory_bg, 0 0 0 3.5px rgba(109,59,245,0.55), 0 0 0 3.5px rgba(109,59,245,0.45); } 70% { box-shadow: 0 0 0 2px @ory_bg, 0 0 0 3.5px rgba(109,59,245,0.55), 0 0 0 11px rgba(109,59,245,0); } 100% { box-shadow: 0 0 0 2px @ory_bg, 0 0 0 3.5px rgba(109,59,245,0.55), 0 0 0 3.5px rgba(109,59,245,0); } }" +
            ".ory-hero-av { border-radius: 999px; margin: 24px 0; animation: ory-breath 2.6s ease-in-out infinite, ory-pulse 2.6s ease-out infinite; }" +
            // spinning multi-color ring
            ".ory-hero-ring { border-radius: 999px; opacity: 0.85; background-image: conic-gradient(from 0deg, #6d3bf5, #2f6bff, #11a3a3, #6d3bf5); animation: ory-spin 9s linear infinite; }" +
            ".ory-hero-img { border: 3px solid @ory_bg; background-color: #ffffff; }" +
            ".ory-side-av { margin: 4px; background-color: #ffffff; box-shadow: 0 0 0 2px @ory_bg, 0 0 0 3.5px rgba(109,59,245,0.55); animation: ory-breath 2.6s ease-in-out infinite, ory-pulse-sm 2.6s ease-out infinite; }" +
            ".ory-help-title { color: @ory_text; font-size: 24px; font-weight: 700; }" +
            ".ory-help-sub { color: @ory_muted; font-size: 15px; margin-bottom: 6px; }" +
            ".ory-help-h2 { color: @ory_text; font-size: 20px; font-weight: 700; margin-top: 10px; }" +
            ".ory-help-h3 { color: @ory_text; font-size: 17px; font-weight: 700; margin-top: 8px; }" +
            ".ory-help-p { color: @ory_text2; font-size: 15px; line-height: 1.55; }" +
            ".ory-glow { min-width: 96px; min-height: 5px; padding: 0; margin: 0 0 10px 0; border-radius: 999px; box-shadow: 0 0 10px rgba(64,94,252,0.3); background-image: linear-gradient(90deg, rgba(109,59,245,0.6), rgba(47,107,255,0.6), rgba(17,163,163,0.6), rgba(109,59,245,0.6)); }" +
            // dashboard cards
            ".ory-dash-card { background-color: @ory_tile_bg; background-image: radial-gradient(circle at 100% 0%, rgba(139,136,255,0.2), rgba(0,0,0,0) 150px), linear-gradient(rgba(139,136,255,0.08), rgba(0,0,0,0) 46%); border: 1px solid @ory_tile_border; border-radius: 12px; }" +
            ".ory-card-pad { padding: 14px 20px; }" +
            ".ory-card-pad-sm { padding: 10px 16px; }" +
            ".ory-card-pad-lg { padding: 18px 22px; }" +
            ".ory-dash-h1 { color: @ory_text; font-size: 20px; font-weight: 700; }" +
            ".ory-dash-sub { color: @ory_muted2; font-size: 13.44px; }" +
            ".ory-dash-lbl { color: @ory_muted; font-size: 13.44px; }" +
            ".ory-dash-lbl16 { color: @ory_text; font-size: 16px; }" +
            ".ory-dash-value { color: @ory_text; font-size: 21.6px; font-weight: 700; }" +
            ".ory-dash-inter { color: @ory_text; font-size: 18.4px; }" +
            ".ory-plan-chip { background-color: @ory_card_b; border: 1px solid @ory_accent; border-radius: 8px; padding: 2px 10px; color: @ory_accent_soft; font-size: 10.56px; font-weight: 700; }" +
            ".ory-dash-bar trough { min-height: 6px; border-radius: 3px; background-color: @ory_border; }" +
            ".ory-dash-bar block.filled { border-radius: 3px; background-image: linear-gradient(90deg, #22c55e, #84cc16 28%, #eab308 52%, #f97316 76%, #ef4444); }" +
            ".ory-dash-bar block.empty { background: none; }" +
            // dashboard text, chips and lists
            ".ory-dash-title { color: @ory_text; font-size: 14.4px; font-weight: 700; }" +
            ".ory-cyan { color: @ory_link; }" +
            ".ory-soft { color: @ory_accent_soft; }" +
            ".ory-dash-line { margin: 8px 0; background-color: @ory_line; min-height: 1px; }" +
            ".ory-dash-chip { font-weight: 400; font-size: 11.84px; padding: 4px 11px; min-height: 0; border-radius: 8px; background-color: @ory_field_bg; border: 1px solid @ory_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-dash-chip.on { background-color: @ory_card; border-color: @ory_accent; color: @ory_link; font-weight: 600; }" +
            ".ory-dash-nav { min-width: 24px; min-height: 24px; padding: 0; border-radius: 999px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; box-shadow: none; }" +
            ".ory-dash-chname { color: @ory_text2; font-size: 10.56px; }" +
            ".ory-dash-rowtitle { color: @ory_text2; font-size: 13.44px; }" +
            ".ory-dash-desc { color: @ory_muted2; font-size: 12.16px; }" +
            ".ory-dash-muted { color: @ory_muted2; font-size: 13.12px; }" +
            ".ory-dash-link { color: @ory_link; font-size: 12.16px; }" +
            ".ory-dash-mini { padding: 8px 10px; border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_line; min-height: 60px; }" +
            ".ory-dash-minivalue { color: @ory_text; font-size: 16.8px; font-weight: 700; }" +
            ".ory-dash-minilabel { color: @ory_text2; font-size: 11.5px; }" +
            ".ory-dash-feed { padding: 9px 0; border-bottom: 1px solid @ory_line; }" +
            ".ory-dash-flat { padding: 0; font-weight: 400; }" +
            ".ory-dash-chtitle { color: @ory_text; font-size: 13.44px; font-weight: 700; }" +
            ".ory-c-wa { color: #25d366; } .ory-c-tg { color: #2aabee; } .ory-c-web { color: #8ea2ff; } .ory-c-fb { color: #1877f2; } .ory-c-ig { color: #e1306c; }" +
            ".ory-wa-scan { margin-top: 2px; padding: 12px 14px; border-radius: 10px; color: #ffffff; font-weight: 700; font-size: 13.76px; background-image: linear-gradient(135deg, #25d366, #1ba94c); box-shadow: 0 5px 22px rgba(37,211,102,0.5); }" +
            ".ory-qr { background-color: #ffffff; border-radius: 12px; padding: 10px; }" +
            // toggle switches: gray off, green on
            "switch.ory-sw, switch.ory-sw-sm { background-color: @ory_switch_off; border: none; padding: 0; }" +
            "switch.ory-sw:checked, switch.ory-sw-sm:checked { background-color: #16a34a; }" +
            "switch.ory-sw { min-width: 44px; min-height: 24px; border-radius: 12px; }" +
            "switch.ory-sw slider { min-width: 18px; min-height: 18px; margin: 3px; background-color: #ffffff; box-shadow: none; }" +
            "switch.ory-sw-sm { min-width: 32px; min-height: 17px; border-radius: 9px; }" +
            "switch.ory-sw-sm slider { min-width: 13px; min-height: 13px; margin: 2px; background-color: #ffffff; box-shadow: none; }" +
            // AI settings: headings and labels
            ".ory-ai-title { color: @ory_text; font-size: 21.6px; font-weight: 700; }" +
            ".ory-ai-hero { background-image: linear-gradient(135deg, @ory_card_b, @ory_tile_bg); border: 1px solid @ory_border3; border-radius: 16px; }" +
            ".ory-ai-sechead { color: @ory_link; font-size: 12px; font-weight: 700; letter-spacing: 0.6px; }" +
            ".ory-ai-label { color: @ory_text2; font-size: 13.44px; }" +
            ".ory-ai-hint { color: @ory_muted2; font-size: 11.84px; }" +
            ".ory-ai-muted { color: @ory_muted; font-size: 13.44px; }" +
            // AI: input fields and buttons
            ".ory-ai-field { min-height: 38px; padding: 0 13px; border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; color: @ory_text; font-size: 14.08px; box-shadow: none; }" +
            ".ory-ai-name { font-size: 21.6px; font-weight: 700; background: none; border: none; box-shadow: none; color: @ory_text; padding: 2px 4px; }" +
            ".ory-ai-avatar { border-radius: 999px; background-image: linear-gradient(135deg, @ory_accent, #00a8c4); color: #ffffff; font-size: 32px; font-weight: 800; }" +
            ".ory-ai-orychip { padding: 4px 10px; min-height: 0; border-radius: 8px; background-color: @ory_tile_bg; border: 1px solid @ory_border; box-shadow: none; }" +
            ".ory-ai-oryl { color: @ory_muted2; font-size: 9px; }" +
            ".ory-ai-oryv { color: @ory_text2; font-size: 12.16px; font-weight: 600; font-family: monospace; }" +
            ".ory-ai-hcap { color: @ory_muted2; font-size: 12.48px; font-weight: 600; }" +
            ".ory-ai-handle { border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; }" +
            ".ory-ai-at { color: @ory_muted2; font-weight: 700; margin-left: 11px; }" +
            ".ory-ai-handle-in { background: none; border: none; box-shadow: none; color: @ory_text; min-height: 38px; }" +
            ".ory-ai-hstate { font-size: 12.16px; margin-right: 11px; color: @ory_muted2; }" +
            ".ory-ai-sig { color: @ory_sig; font-size: 12.48px; }" +
            ".ory-ai-chip { font-weight: 400; font-size: 12.8px; padding: 7px 14px; min-height: 0; border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-ai-chip.on { background-color: @ory_card; border-color: @ory_accent; color: @ory_link; font-weight: 600; }" +
            ".ory-ai-select > button { padding: 6px 13px; border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; box-shadow: none; font-weight: 400; color: @ory_text; }" +
            ".ory-ai-areabox { border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; }" +
            ".ory-ai-area, .ory-ai-area text { background: none; color: @ory_text; font-size: 14.08px; padding: 10px 13px; }" +
            ".ory-ai-invite { color: @ory_text2; font-size: 13.44px; }" +
            ".ory-ai-blue { color: #3b82f6; }" +
            ".ory-ai-btn { font-weight: 400; font-size: 12.8px; padding: 8px 13px; border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; color: @ory_aibtn_fg; box-shadow: none; }" +
            ".ory-ai-btn.primary { border-color: @ory_border3; color: @ory_link; }" +
            ".ory-ai-count { color: @ory_muted3; font-size: 11.2px; }" +
            ".ory-ai-voicetoggle { color: @ory_link; font-weight: 400; font-size: 12.8px; padding: 0; }" +
            ".ory-ai-vcard { padding: 12px; border-radius: 12px; background-color: @ory_field_bg; border: 1px solid @ory_border; box-shadow: none; font-weight: 400; }" +
            ".ory-ai-vcard.on { border-color: @ory_accent; }" +
            ".ory-ai-vname { color: @ory_text; font-size: 13.44px; font-weight: 600; }" +
            ".ory-voice { background-color: alpha(@ory_bg, 0.93); padding: 14px 18px; }" +
            ".ory-voice-min { min-width: 36px; min-height: 36px; padding: 0; border-radius: 999px; background: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-voice-ring { border-radius: 999px; border: 5px solid #6d3bf5; padding: 4px; background-color: #ffffff; }" +
            // voice stage photo with state rings
            ".ory-vo-photo { min-width: 190px; min-height: 190px; border-radius: 999px; background-color: #ffffff; box-shadow: 0 20px 60px rgba(91,110,245,0.35); }" +
            ".ory-vo-photo .ory-avatar { background-color: #ffffff; }" +
            ".ory-vo-ring { min-width: 190px; min-height: 190px; border-radius: 999px; border: 2px solid rgba(109,59,245,0.45); opacity: 0; }" +
            ".ory-vo-orb.listening .ory-vo-ring { animation: cmRing 2.6s ease-out infinite; }" +
            ".ory-vo-orb.listening .ory-vo-ring.r2 { animation-delay: 1.3s; }" +
            ".ory-vo-orb.hearing .ory-vo-ring { border-color: rgba(17,163,163,0.65); animation: cmRing 1.1s ease-out infinite; }" +
            ".ory-vo-orb.hearing .ory-vo-ring.r2 { animation-delay: 0.55s; }" +
            ".ory-vo-orb.speaking .ory-vo-ring { border-color: rgba(47,107,255,0.55); animation: cmRing 1.8s ease-out infinite; }" +
            ".ory-vo-orb.speaking .ory-vo-ring.r2 { animation-delay: 0.9s; }" +
            ".ory-vo-orb.speaking .ory-vo-photo { animation: cmTalk 1.1s ease-in-out infinite; }" +
            ".ory-vo-arc { min-width: 206px; min-height: 206px; border-radius: 999px; border: 4px solid transparent; opacity: 0; }" +
            ".ory-vo-orb.thinking .ory-vo-arc { opacity: 1; border-top-color: #6d3bf5; border-right-color: #2f6bff; border-bottom-color: #11a3a3; animation: cmSpin 1.1s linear infinite; }" +
            ".ory-vo-orb.paused .ory-vo-photo, .ory-vo-orb.error .ory-vo-photo { opacity: 0.8; }" +
            "@keyframes cmRing { 0% { transform: scale(1); opacity: 0.7; } 100% { transform: scale(1.45); opacity: 0; } }" +
            "@keyframes cmTalk { 0%, 100% { transform: scale(1); } 50% { transform: scale(1.045); } }" +
            "@keyframes cmSpin { to { transform: rotate(360deg); } }" +
            ".ory-voice-ring.small { border-width: 3px; padding: 0; }" +
            ".ory-voice-ring.hearing { border-color: #11a3a3; }" +
            ".ory-voice-ring.thinking { border-color: #f0b429; }" +
            ".ory-voice-ring.speaking { border-color: #2f6bff; }" +
            ".ory-voice-ring.paused { border-color: #64748b; }" +
            ".ory-voice-ring.error { border-color: #dc2626; }" +
            ".ory-voice-ring.small.listening { border-color: rgba(109,59,245,0.55); }" +
            ".ory-voice-ring.small.hearing { border-color: rgba(17,163,163,0.75); }" +
            ".ory-voice-ring.small.speaking { border-color: rgba(47,107,255,0.7); }" +
            ".ory-voice-ring.small.thinking { border-color: rgba(240,180,41,0.7); }" +
            ".ory-voice-ring.small.paused, .ory-voice-ring.small.error { border-color: transparent; }" +
            ".ory-voice-title { color: @ory_text_strong; font-size: 24px; font-weight: 700; }" +
            ".ory-voice-sub { color: @ory_muted; font-size: 14px; }" +
            ".ory-voice-cap { color: @ory_text; font-size: 15px; }" +
            ".ory-voice-cap-me { color: @ory_muted; font-size: 14px; font-style: italic; }" +
            ".ory-voice-btn { min-width: 60px; min-height: 60px; padding: 0; border-radius: 999px; background-color: @ory_card_d; color: @ory_text; box-shadow: none; }" +
            ".ory-voice-btn.small { min-width: 36px; min-height: 36px; }" +
            ".ory-voice-btn.end { background-color: #dc2626; color: #ffffff; }" +
            ".ory-voice-lbl { color: @ory_text; font-size: 12.5px; }" +
            ".ory-voice-mini { padding: 10px 12px 10px 10px; border-radius: 16px; background-color: @ory_card; border: 1px solid @ory_border2; }" +
            ".ory-voice-mini-title { color: @ory_text_strong; font-size: 14px; font-weight: 700; }" +
            ".ory-pill-btn { background: none; box-shadow: none; font-weight: 400; min-height: 0; }" +
            // top bar: account part and account menu
            ".ory-account-part { padding: 0 4px; min-height: 30px; border-radius: 999px; background: none; box-shadow: none; }" +
            ".ory-menu-row { padding: 8px 10px; border-radius: 8px; font-weight: 400; }" +
            ".ory-menu-text { color: @ory_text; }" +
            ".ory-menu-credits { padding: 8px 10px; margin: 4px 0; border-radius: 8px; background-color: @ory_card; }" +
            ".ory-action.on { color: @ory_accent; }" +
            // account page
            ".ory-acct-sec { padding: 18px 20px 20px 20px; }" +
            ".ory-acct-sectitle { color: @ory_muted2; font-size: 11.5px; font-weight: 700; letter-spacing: 1px; margin-bottom: 4px; }" +
            ".ory-acct-sub { color: @ory_muted2; font-size: 12.5px; }" +
            ".ory-acct-strong { color: @ory_text; font-size: 13.8px; font-weight: 600; }" +
            ".ory-acct-label { color: @ory_muted; font-size: 12.5px; margin-bottom: 5px; }" +
            ".ory-acct-subtitle { color: @ory_muted; font-size: 13.2px; font-weight: 600; }" +
            ".ory-acct-small { color: @ory_muted2; font-size: 12px; }" +
            ".ory-acct-name { font-size: 26px; font-weight: 700; color: @ory_text; background: none; border: none; border-bottom: 1px solid @ory_border; border-radius: 0; box-shadow: none; padding: 2px; }" +
            ".ory-acct-email { color: @ory_link; font-size: 13.4px; }" +
            ".ory-acct-plan { color: @ory_text; font-size: 13.4px; font-weight: 700; }" +
            ".ory-acct-link { color: @ory_accent; font-size: 12.8px; font-weight: 600; padding: 0 4px; min-height: 0; background: none; box-shadow: none; }" +
            ".ory-acct-av { min-width: 92px; min-height: 92px; border-radius: 999px; background-color: @ory_primary; color: #ffffff; font-size: 38px; font-weight: 700; }" +
            ".ory-acct-pen { min-width: 30px; min-height: 30px; padding: 0; border-radius: 999px; background-color: @ory_accent; color: #ffffff; border: 2px solid @ory_card; box-shadow: none; }" +
            ".ory-acct-danger { min-height: 42px; border-radius: 10px; color: #ffffff; font-weight: 600; font-size: 14px; background-color: #dc2626; background-image: none; box-shadow: none; }" +
            ".ory-acct-primary { min-height: 42px; border-radius: 10px; color: #ffffff; font-weight: 600; font-size: 14px; background-image: linear-gradient(90deg, #574fe0, #155e75); box-shadow: none; }" +
            ".ory-acct-ghost { padding: 6px 12px; min-height: 0; border-radius: 9px; background: none; border: 1px solid @ory_border; color: @ory_text; font-weight: 400; font-size: 12.8px; box-shadow: none; }" +
            ".ory-acct-ghost.accent { color: @ory_link; font-weight: 600; }" +
            ".ory-acct-ghost.danger { color: #f87171; border-color: #7f2a35; }" +
            ".ory-acct-msg.ok { color: #22c55e; font-size: 12.8px; }" +
            ".ory-acct-msg.bad { color: #f87171; font-size: 12.8px; }" +
            ".ory-acct-row { padding: 10px 0; border-bottom: 1px solid @ory_border; }" +
            ".ory-acct-row.last { border-bottom: none; }" +
            ".ory-acct-ico { min-width: 34px; min-height: 34px; border-radius: 999px; background-color: @ory_card; color: @ory_accent; }" +
            ".ory-acct-card2 { padding: 14px 16px; border-radius: 12px; background-color: @ory_card2; border: 1px solid @ory_border; }" +
            ".ory-acct-card2.dim { opacity: 0.6; }" +
            ".ory-acct-card2.off { opacity: 0.85; }" +
            ".ory-acct-chanico { min-width: 32px; min-height: 32px; border-radius: 9px; background-color: @ory_card; color: @ory_accent; }" +
            ".ory-acct-chan { color: @ory_text; font-size: 14.5px; font-weight: 600; }" +
            ".ory-acct-note { color: @ory_muted2; font-size: 12.2px; }" +
            ".ory-acct-note.warn { color: #f59e0b; }" +
            ".ory-acct-grp { color: @ory_muted; font-size: 11px; font-weight: 700; letter-spacing: 1px; margin-top: 10px; }" +
            ".ory-acct-ok { color: #16a34a; font-weight: 600; font-size: 13.4px; }" +
            ".ory-acct-on { color: #22c55e; font-size: 11.8px; }" +
            ".ory-acct-offtxt { color: @ory_muted2; font-size: 11.8px; }" +
            ".ory-acct-dot { min-width: 7px; min-height: 7px; border-radius: 999px; background-color: @ory_muted2; margin-right: 6px; }" +
            ".ory-acct-dot.on { background-color: #22c55e; }" +
            ".ory-acct-dot.big { min-width: 9px; min-height: 9px; margin-right: 0; }" +
            ".ory-acct-star { color: #f59e0b; font-size: 11.5px; }" +
            ".ory-acct-tag { padding: 2px 9px; border-radius: 10px; background-color: @ory_card; color: @ory_link; font-size: 11.5px; font-weight: 600; }" +
            ".ory-acct-mono { font-family: monospace; font-size: 13.4px; color: @ory_text; }" +
            ".ory-acct-qr { background-color: #ffffff; padding: 8px; border-radius: 10px; }" +
            ".ory-acct-rule { min-height: 1px; background-color: @ory_border; margin: 14px 0; }" +
            ".ory-acct-bar trough { min-height: 6px; border-radius: 3px; background-color: @ory_border2; }" +
            ".ory-acct-bar block.filled { border-radius: 3px; background-color: @ory_accent; }" +
            ".ory-acct-twofa { padding: 8px 0; min-height: 0; background: none; box-shadow: none; font-weight: 400; color: @ory_text; }" +
            // mailbox
            ".ory-mx-page { padding: 22px 28px 18px 28px; }" +
            ".ory-mx-h1 { font-size: 26px; font-weight: 800; color: @ory_text; }" +
            ".ory-mx-addr { font-size: 13.4px; color: @ory_muted; border: 1px solid @ory_border; border-radius: 999px; padding: 4px 12px; background-color: @ory_card; }" +
            ".ory-mx-compose { padding: 14px; margin-bottom: 12px; border-radius: 16px; background-color: @ory_accent; color: #ffffff; font-weight: 700; font-size: 13.4px; box-shadow: none; }" +
            ".ory-mx-f { padding: 9px 12px 9px 16px; border-radius: 0 999px 999px 0; background: none; box-shadow: none; color: @ory_text2; font-weight: 400; font-size: 14.7px; }" +
            ".ory-mx-f:hover { background-color: @ory_card_a; }" +
            ".ory-mx-f.on { background-color: @ory_chip_on_bg; color: @ory_text; font-weight: 700; }" +
            ".ory-mx-f .ory-fa { color: @ory_muted; }" +
            ".ory-mx-f.on .ory-fa { color: @ory_accent; }" +
            ".ory-mx-fname { color: inherit; }" +
            ".ory-mx-n { font-size: 12.5px; font-weight: 700; color: @ory_text; }" +
            ".ory-mx-x { padding: 0 2px; min-height: 0; min-width: 0; }" +
            ".ory-mx-sh { padding: 14px 6px 6px 16px; }" +
            ".ory-mx-shl { font-size: 12.5px; font-weight: 700; color: @ory_muted; letter-spacing: 1px; }" +
            ".ory-mx-main { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 14px; min-height: 480px; }" +
            ".ory-mx-top { padding: 12px 14px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-mx-q { border-radius: 999px; padding: 4px 12px; background-color: @ory_bg; border: 1px solid @ory_border; }" +
            ".ory-mx-tb { padding: 6px 12px; min-height: 48px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-mx-ib { min-width: 38px; min-height: 38px; padding: 0; border-radius: 999px; background: none; box-shadow: none; color: @ory_text2; }" +
            ".ory-mx-ib:hover { background-color: @ory_card; }" +
            ".ory-mx-ib:disabled { opacity: 0.35; }" +
            ".ory-mx-ib.on { color: @ory_accent; background-color: @ory_chip_on_bg; }" +
            ".ory-mx-sep { margin: 8px 6px; background-color: @ory_border; min-width: 1px; }" +
            ".ory-mx-row { padding: 4px 14px; border-bottom: 1px solid @ory_border2; color: @ory_text2; }" +
            ".ory-mx-row:hover { box-shadow: inset 3px 0 0 @ory_accent; background-color: @ory_card; }" +
            ".ory-mx-row.un { background-color: @ory_card; color: @ory_text; }" +
            ".ory-mx-row.sel { background-color: @ory_chip_on_bg; }" +
            ".ory-mx-open { padding: 5px 0; background: none; box-shadow: none; font-weight: 400; color: inherit; }" +
            ".ory-mx-who { font-size: 14.4px; color: inherit; }" +
            ".ory-mx-row.un .ory-mx-who, .ory-mx-row.un .ory-mx-ts { font-weight: 800; color: @ory_text; }" +
            ".ory-mx-sub { font-size: 14.4px; color: inherit; }" +
            ".ory-mx-ts { font-size: 12.8px; color: @ory_muted; }" +
            ".ory-mx-star { color: #f5b301; }" +
            ".ory-mx-empty { padding: 60px 20px; }" +
            ".ory-mx-emptyicon { color: @ory_border; }" +
            ".ory-mx-read { padding: 4px 24px 24px 24px; }" +
            ".ory-mx-h2row { margin: 14px 0 18px 0; }" +
            ".ory-mx-h2 { font-size: 21.6px; font-weight: 600; color: @ory_text; }" +
            ".ory-mx-chip { font-size: 11.5px; padding: 2px 8px; border-radius: 6px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_muted; }" +
            ".ory-mx-mh { margin-bottom: 14px; }" +
            ".ory-mx-name { color: @ory_text; font-size: 14.5px; }" +
            ".ory-mx-to { padding: 2px 0; min-height: 0; background: none; box-shadow: none; color: @ory_muted; font-weight: 400; font-size: 12.8px; }" +
            ".ory-mx-det { margin-top: 8px; padding: 10px 12px; border: 1px solid @ory_border; border-radius: 10px; background-color: @ory_card; }" +
            ".ory-mx-detv { color: @ory_text; font-size: 12.8px; font-weight: 600; }" +
            ".ory-mx-av { border-radius: 999px; font-size: 15px; }" +
            ".ory-mx-av.c6366f1 { background-color: #6366f1; } .ory-mx-av.c0ea5e9 { background-color: #0ea5e9; } .ory-mx-av.c10b981 { background-color: #10b981; } .ory-mx-av.cf59e0b { background-color: #f59e0b; }" +
            ".ory-mx-av.cef4444 { background-color: #ef4444; } .ory-mx-av.c8b5cf6 { background-color: #8b5cf6; } .ory-mx-av.c14b8a6 { background-color: #14b8a6; } .ory-mx-av.cec4899 { background-color: #ec4899; }" +
            ".ory-mx-indent { margin-left: 52px; }" +
            ".ory-mx-sheet { background-color: #ffffff; border-radius: 10px; padding: 16px 18px; min-height: 60px; }" +
            ".ory-mx-sheet.small { padding: 8px 10px; }" +
            ".ory-mx-ink { color: #1f2937; font-size: 14.5px; }" +
            ".ory-mx-sheet.small .ory-mx-ink { font-size: 13px; }" +
            ".ory-mx-sheet label link { color: #1a73e8; }" +
            ".ory-mx-quote { border-left: 2px solid #d1d5db; padding-left: 10px; }" +
            ".ory-mx-hr { background-color: #e5e7eb; margin: 6px 0; }" +
            ".ory-mx-acts { margin: 22px 0 0 52px; }" +
            ".ory-mx-pill { padding: 9px 22px; border-radius: 999px; border: 1px solid @ory_border; background: none; box-shadow: none; color: @ory_text; font-weight: 600; font-size: 14.4px; }" +
            ".ory-mx-pill:hover { background-color: @ory_card; }" +
            ".ory-mx-cmp { border: 1px solid @ory_border; border-radius: 14px; background-color: @ory_card; margin-top: 18px; }" +
            ".ory-mx-plain, .ory-mx-plain text { background: none; border: none; box-shadow: none; outline: none; color: @ory_text; }" +
            ".ory-mx-ed, .ory-mx-ed text { background: none; color: @ory_text; font-size: 15px; }" +
            ".ory-mx-aibar { margin: 6px 14px 4px 14px; padding: 4px 4px 4px 14px; border-radius: 999px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-mx-aigo { border-radius: 999px; padding: 6px 14px; background-color: @ory_accent; color: #ffffff; font-size: 12.5px; font-weight: 700; box-shadow: none; min-height: 0; }" +
            ".ory-mx-fmt { margin: 2px 14px; padding: 4px 6px; border: 1px solid @ory_border2; border-radius: 10px; background-color: @ory_card_a; }" +
            ".ory-mx-fmt .ory-mx-ib, .ory-mx-bar .ory-mx-ib { min-width: 34px; min-height: 34px; }" +
            ".ory-mx-bar { padding: 10px 14px; border-top: 1px solid @ory_border2; }" +
            ".ory-mx-send { padding: 9px 22px; margin-right: 8px; border-radius: 999px; background-color: @ory_accent; color: #ffffff; font-weight: 700; box-shadow: none; }" +
            ".ory-mx-err { color: @ory_danger; font-size: 12.5px; }" +
            ".ory-mx-att { padding: 3px 4px 3px 10px; border: 1px solid @ory_border; border-radius: 8px; background-color: @ory_card_a; }" +
            ".ory-mx-attname { color: @ory_text; font-size: 12.5px; }" +
            ".ory-mx-acname { color: @ory_text; font-size: 13.4px; font-weight: 600; }" +
            ".ory-mx-swatch { min-width: 24px; min-height: 24px; padding: 0; border-radius: 999px; border: none; box-shadow: none; }" +
            ".ory-mx-swatch.cd93025 { background-color: #d93025; } .ory-mx-swatch.ce8710a { background-color: #e8710a; } .ory-mx-swatch.cf9ab00 { background-color: #f9ab00; } .ory-mx-swatch.c188038 { background-color: #188038; }" +
            ".ory-mx-swatch.c1a73e8 { background-color: #1a73e8; } .ory-mx-swatch.c8e24aa { background-color: #8e24aa; } .ory-mx-swatch.c5f6368 { background-color: #5f6368; }" +
            ".ory-mx-modal { background-color: @ory_card; border: 1px solid @ory_border; border-radius: 14px 14px 0 0; box-shadow: 0 -10px 40px rgba(0,0,0,0.25); }" +
            ".ory-mx-modal.big { border-radius: 14px; }" +
            ".ory-mx-modal .ory-mx-cmp { margin: 0; border: none; border-radius: 0; }" +
            ".ory-mx-modalhd { padding: 6px 6px 6px 14px; background-color: @ory_card_a; border-radius: 14px 14px 0 0; }" +
            ".ory-mx-modalt { color: @ory_text; font-weight: 700; }" +
            // act B
            ".ory-b-title { color: @ory_text_strong; font-size: 20.8px; font-weight: 700; }" +
            ".ory-b-sub { color: @ory_muted; font-size: 13.4px; }" +
            ".ory-b-cyan { color: @ory_cyan; }" +
            ".ory-b-accent { color: @ory_accent; }" +
            ".ory-b-muted { color: @ory_muted; font-size: 13px; }" +
            ".ory-b-muted2 { color: @ory_muted2; font-size: 12px; }" +
            ".ory-av-tk { margin-top: 6px; padding: 6px 8px; border-left: 3px solid #f59e0b; background-color: rgba(245,158,11,0.08); border-radius: 7px; }" +
            ".ory-av-tkh { font-weight: 700; color: #f59e0b; font-size: 11.8px; margin-bottom: 2px; }" +
            ".ory-av-tkl { font-size: 11.8px; }" +
            ".ory-av-callon { color: #22c55e; font-size: 12px; }" +
            ".ory-b-btn { min-height: 0; padding: 8px 14px; border-radius: 10px; font-size: 13px; font-weight: 600; box-shadow: none; }" +
            ".ory-b-btn.primary { background-color: @ory_accent; color: #ffffff; border: 1px solid @ory_accent; }" +
            ".ory-b-btn.ghost { background: none; color: @ory_text; border: 1px solid @ory_border; }" +
            ".ory-b-btn.ok { background-color: @ory_ok_bg; color: @ory_ok; border: 1px solid @ory_ok; }" +
            ".ory-b-btn.danger { background: none; color: @ory_warn; border: 1px solid @ory_warn; }" +
            ".ory-b-btn:disabled { opacity: 0.5; }" +
            ".ory-b-ib { min-width: 32px; min-height: 32px; padding: 0; border-radius: 9px; background: none; border: 1px solid @ory_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-b-ib:hover { color: @ory_text; border-color: @ory_accent; }" +
            ".ory-b-ib.danger:hover { color: @ory_warn; border-color: @ory_warn; }" +
            ".ory-b-ib.pen { border: none; opacity: 0.75; }" +
            ".ory-b-tag { border-radius: 999px; padding: 2px 9px; font-size: 11px; border: 1px solid @ory_border; color: @ory_muted; }" +
            ".ory-b-tag.ok { color: @ory_ok; border-color: @ory_ok; }" +
            ".ory-b-tag.warn { color: @ory_warn; border-color: @ory_warn; }" +
            ".ory-b-tag.accent { color: @ory_accent_soft; border-color: @ory_accent; }" +
            ".ory-b-tag.info { color: @ory_cyan; border-color: @ory_border2; }" +
            ".ory-b-chip { min-height: 0; padding: 5px 12px; border-radius: 999px; font-size: 12px; font-weight: 400; background-color: @ory_card_a; border: 1px solid @ory_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-b-chip.on { border-color: @ory_accent; color: @ory_text; background-color: @ory_bg; }" +
            ".ory-b-kpi { padding: 10px 12px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-kpi-v { color: @ory_text; font-size: 20.8px; font-weight: 600; }" +
            ".ory-b-kpi-l { color: @ory_muted; font-size: 11.8px; }" +
            ".ory-b-kpi-s { color: @ory_muted2; font-size: 11.2px; }" +
            ".ory-b-table { border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-thead { padding: 10px 14px; }" +
            ".ory-b-th { color: @ory_muted2; font-size: 11.5px; font-weight: 600; }" +
            ".ory-b-row { padding: 10px 14px; border-top: 1px solid @ory_border2; border-radius: 0; background: none; box-shadow: none; font-weight: 400; min-height: 0; }" +
            ".ory-b-row:hover { background-color: @ory_card_b; }" +
            ".ory-b-cell { color: @ory_text; font-size: 13px; }" +
            ".ory-wa-official { padding: 12px; border-radius: 12px; border: 1px solid rgba(22,163,74,0.40); background-color: rgba(34,197,94,0.08); }" +
            ".ory-wa-official-t { color: @ory_text; font-weight: 700; font-size: 14.4px; }" +
            ".ory-wa-official-b { background-image: none; background-color: #16a34a; color: #ffffff; font-weight: 600; border-radius: 10px; padding: 9px 16px; }" +
            ".ory-wa-tab { border-radius: 999px; padding: 9px 14px; font-weight: 600; font-size: 13.6px; border: 1px solid @ory_border; background-image: none; background-color: @ory_card; color: @ory_text; box-shadow: none; }" +
            ".ory-wa-tab.on { border-color: @ory_accent; background-color: @ory_accent; color: #ffffff; }" +
            ".ory-wa-ai { color: @ory_muted; font-weight: 600; font-size: 13.4px; }" +
            ".ory-wa-ai.on { color: @ory_ok; }" +
            ".ory-verified { color: #1d9bf0; }" +
            ".ory-wa-fold { background: none; border: 1px solid @ory_border; border-radius: 10px; padding: 10px 12px; box-shadow: none; }" +
            ".ory-wa-official-or { color: @ory_muted; font-weight: 600; font-size: 12.8px; }" +
            ".ory-b-cbox { border: 1px solid rgba(127,127,127,0.28); border-radius: 10px; padding: 10px 12px; }" +
            ".ory-b-cell-b { color: @ory_text; font-size: 13.5px; font-weight: 600; }" +
            ".ory-b-cell-m { color: @ory_muted; font-size: 13px; }" +
            ".ory-b-cell-s { color: @ory_muted; font-size: 11.5px; }" +
            ".ory-b-empty { padding: 18px 14px; border-top: 1px solid @ory_border2; }" +
            ".ory-b-card { padding: 14px 18px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-card.flush { padding: 0; }" +
            ".ory-b-h3 { color: @ory_text; font-size: 14.4px; font-weight: 600; }" +
            ".ory-b-frow { padding: 8px 0; border-bottom: 1px solid @ory_border2; }" +
            ".ory-b-flabel { color: @ory_muted; font-size: 12.8px; }" +
            ".ory-b-fvalue { color: @ory_text; font-size: 14.4px; }" +
            ".ory-b-fempty { color: @ory_muted2; font-size: 14.4px; }" +
            ".ory-b-link { padding: 0; min-height: 0; background: none; box-shadow: none; color: @ory_accent; font-weight: 400; }" +
            ".ory-b-ok { background-color: @ory_accent; color: #ffffff; border-radius: 8px; padding: 8px 11px; min-height: 0; box-shadow: none; }" +
            ".ory-b-no { background-color: @ory_card; color: @ory_muted; border-radius: 8px; padding: 8px 11px; min-height: 0; box-shadow: none; }" +
            ".ory-b-area, .ory-b-area text { background: none; color: @ory_text; font-size: 14px; padding: 8px 10px; }" +
            ".ory-b-areabox { border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; }" +
            ".ory-b-hint { color: @ory_muted2; font-size: 11.5px; }" +
            ".ory-b-err { color: @ory_warn; font-size: 12.8px; }" +
            ".ory-b-todo-add { padding: 6px 14px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-todo-entry { background: none; border: none; box-shadow: none; outline: none; }" +
            ".ory-b-group { margin-top: 12px; }" +
            ".ory-b-group-t { color: @ory_muted; font-size: 11.8px; font-weight: 700; letter-spacing: 0.6px; }" +
            ".ory-b-td { padding: 9px 12px; border-radius: 10px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-td:hover { border-color: @ory_accent; }" +
            ".ory-b-td-main { padding: 0; min-height: 0; background: none; box-shadow: none; font-weight: 400; }" +
            ".ory-b-td-t { color: @ory_text; font-size: 14.4px; }" +
            ".ory-b-td-t.done { opacity: 0.6; }" +
            ".ory-b-td-s { font-size: 12px; }" +
            ".ory-b-check { min-width: 16px; min-height: 16px; padding: 0; border-radius: 999px; border: 1.5px solid @ory_muted; background: none; box-shadow: none; color: #ffffff; }" +
            ".ory-b-check:hover { border-color: @ory_accent; }" +
            ".ory-b-check.done { background-color: @ory_accent; border-color: @ory_accent; }" +
            ".ory-b-check.sug { border-style: dashed; }" +
            ".ory-b-meta { color: @ory_muted; font-size: 11.8px; }" +
            ".ory-b-meta-late { color: @ory_warn; font-size: 11.8px; }" +
            ".ory-b-meta-ok { color: @ory_ok; font-size: 11.8px; }" +
            ".ory-gv { padding: 22px 24px; border-radius: 16px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-gv-dot { min-width: 14px; min-height: 14px; border-radius: 4px; background-color: @ory_accent; margin-top: 9px; }" +
            ".ory-gv-dot.ev { background-color: #16a34a; }" +
            ".ory-gv-title { color: @ory_text_strong; font-size: 25.6px; font-weight: 500; }" +
            ".ory-gv-when { color: @ory_muted; font-size: 15.2px; margin-top: 6px; }" +
            ".ory-gv-row { padding: 10px 0; }" +
            ".ory-gv-ic { color: @ory_muted; min-width: 16px; margin-top: 4px; }" +
            ".ory-gv-ic.ge { margin-top: 26px; }" +
            ".ory-gv-l { color: @ory_muted; font-size: 11.8px; }" +
            ".ory-gv-v { color: @ory_text; font-size: 15.2px; }" +
            ".ory-gv-av { min-width: 34px; min-height: 34px; border-radius: 999px; background-color: @ory_accent; color: #ffffff; font-weight: 600; }" +
            ".ory-gv-link { font-size: 13.4px; }" +
            ".ory-ge-title { font-size: 24px; background: none; border: none; border-bottom: 2px solid @ory_border; border-radius: 0; box-shadow: none; outline: none; padding: 6px 2px 8px; margin-bottom: 16px; }" +
            ".ory-ge-title:focus-within { border-bottom-color: @ory_accent; }" +
            ".ory-b-title-entry { font-size: 16.8px; font-weight: 700; }" +
            ".ory-b-au { padding: 12px 14px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-au.hl { border-color: @ory_accent; }" +
            ".ory-b-au-i { min-width: 34px; min-height: 34px; border-radius: 10px; background-color: @ory_bg; border: 1px solid @ory_border2; color: @ory_cyan; }" +
            ".ory-b-au-t { color: @ory_text; font-size: 14.4px; font-weight: 700; }" +
            ".ory-b-au-empty { padding: 30px 20px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-b-au-ei { min-width: 64px; min-height: 64px; border-radius: 18px; background-color: @ory_bg; border: 1px solid @ory_border2; color: @ory_cyan; }" +
            ".ory-b-cal-title { color: @ory_text; font-size: 15.2px; font-weight: 700; }" +
            ".ory-b-seg { border: 1px solid @ory_border; border-radius: 10px; }" +
            ".ory-b-seg > button { min-height: 0; padding: 7px 12px; border-radius: 0; background: none; box-shadow: none; color: @ory_muted; font-size: 12.5px; font-weight: 400; }" +
            ".ory-b-seg > button:first-child { border-radius: 9px 0 0 9px; }" +
            ".ory-b-seg > button:last-child { border-radius: 0 9px 9px 0; }" +
            ".ory-b-seg > button.on { background-color: @ory_accent; color: #ffffff; }" +
            // availability + event types (web 02/11)
            ".ory-av-dirty { color: #f59e0b; font-size: 12.8px; }" +
            ".ory-av-amber { color: #f59e0b; font-size: 12.5px; }" +
            ".ory-av-on { color: @ory_text; font-size: 15.2px; font-weight: 700; }" +
            ".ory-av-day { padding: 10px 0; border-bottom: 1px solid @ory_border2; }" +
            ".ory-av-day.last { border-bottom: none; }" +
            ".ory-av-dn { color: @ory_text; font-size: 14px; }" +
            ".ory-av-time { min-width: 96px; }" +
            ".ory-av-url { padding: 10px 12px; border-radius: 10px; background-color: @ory_bg; border: 1px solid @ory_border; }" +
            ".ory-av-url-t { color: @ory_text; font-size: 14px; }" +
            ".ory-av-ok { color: #22c55e; font-size: 12px; }" +
            ".ory-av-pname { color: @ory_text; font-size: 14.4px; font-weight: 600; }" +
            ".ory-av-offrow { padding: 7px 0; border-bottom: 1px solid @ory_border2; }" +
            ".ory-av-pd { padding: 9px 10px; border-radius: 10px; background-color: @ory_bg; border: 1px solid @ory_border2; }" +
            ".ory-av-pdt { color: @ory_text; font-size: 12.8px; font-weight: 700; }" +
            ".ory-av-pc { border-radius: 999px; padding: 2px 8px; font-size: 11.8px; color: @ory_text; background-color: rgba(34,197,94,0.12); border: 1px solid rgba(34,197,94,0.35); }" +
            ".ory-et-card { border-radius: 12px; background-color: @ory_bg; border: 1px solid @ory_border; }" +
            ".ory-et-card.off { background-color: @ory_card_a; }" +
            ".ory-et-bar { min-height: 4px; border-radius: 11px 11px 0 0; background-color: @ory_accent; }" +
            ".ory-et-bar.grey { background-color: #9ca3af; }" +
            ".ory-et-bar.c4f46e5 { background-color: #4f46e5; } .ory-et-bar.c0ea5e9 { background-color: #0ea5e9; } .ory-et-bar.c16a34a { background-color: #16a34a; } .ory-et-bar.cf59e0b { background-color: #f59e0b; } .ory-et-bar.cef4444 { background-color: #ef4444; } .ory-et-bar.cdb2777 { background-color: #db2777; } .ory-et-bar.c7c3aed { background-color: #7c3aed; } .ory-et-bar.c0f766e { background-color: #0f766e; }" +
            ".ory-et-name { color: @ory_text; font-size: 16px; font-weight: 700; }" +
            ".ory-et-tag { border-radius: 999px; padding: 1px 8px; font-size: 11.5px; color: @ory_text; background-color: rgba(156,163,175,0.18); }" +
            ".ory-et-link { color: @ory_accent; font-size: 12.5px; }" +
            ".ory-et-nav { min-width: 34px; min-height: 34px; padding: 0; border-radius: 999px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; box-shadow: 0 4px 14px rgba(0,0,0,0.25); }" +
            ".ory-et-sec { color: @ory_muted; font-size: 12.2px; font-weight: 700; letter-spacing: 0.5px; margin-top: 8px; }" +
            ".ory-et-q { padding: 8px; border-radius: 10px; border: 1px solid @ory_border2; }" +
            ".ory-et-slug { border-radius: 8px; background-color: @ory_bg; border: 1px solid @ory_border; }" +
            ".ory-et-slug entry { background: none; border: none; box-shadow: none; outline: none; }" +
            ".ory-et-slug-p { color: @ory_muted; font-size: 13.4px; padding-left: 10px; }" +
            ".ory-et-col { min-width: 28px; min-height: 28px; padding: 0; border-radius: 999px; border: 2px solid transparent; box-shadow: none; }" +
            ".ory-et-col.on { border-color: @ory_text; }" +
            ".ory-et-col.c4f46e5 { background-color: #4f46e5; } .ory-et-col.c0ea5e9 { background-color: #0ea5e9; } .ory-et-col.c16a34a { background-color: #16a34a; } .ory-et-col.cf59e0b { background-color: #f59e0b; } .ory-et-col.cef4444 { background-color: #ef4444; } .ory-et-col.cdb2777 { background-color: #db2777; } .ory-et-col.c7c3aed { background-color: #7c3aed; } .ory-et-col.c0f766e { background-color: #0f766e; }" +
            ".ory-b-dot { min-width: 10px; min-height: 10px; border-radius: 3px; }" +
            ".ev-booking { background-color: #4f6ff5; }" +
            ".ev-meeting { background-color: #7b3fdb; }" +
            ".ev-task { background-color: #8a6508; }" +
            ".ev-task_done { background-color: #1f6f43; }" +
            ".ev-followup { background-color: #0e7490; }" +
            ".ev-event { background-color: #0f766e; }" +
            ".ory-b-ev { min-height: 0; padding: 2px 6px; border-radius: 6px; color: #ffffff; font-size: 11px; font-weight: 400; box-shadow: none; border: none; }" +
            ".ory-b-ev-more { background-color: @ory_border; color: @ory_text; border-radius: 6px; padding: 2px 6px; font-size: 11px; }" +
            ".ory-b-cal-d { min-height: 104px; padding: 4px 5px; border-radius: 8px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-b-cal-d:hover { border-color: @ory_accent; }" +
            ".ory-b-cal-d.today { border-color: @ory_accent; background-color: @ory_bg; }" +
            ".ory-b-cal-d.off { opacity: 0.35; }" +
            ".ory-b-cal-n { color: @ory_text; font-size: 11.5px; font-weight: 600; }" +
            ".ory-b-cal-today { color: @ory_cyan; font-size: 15.2px; font-weight: 600; }" +
            ".ory-b-cal-week .ory-b-cal-n { font-size: 15.2px; }" +
            ".ory-b-cal-cell { border-bottom: 1px solid @ory_border2; }" +
            ".ory-b-cal-cell.l { border-left: 1px solid @ory_border2; }" +
            ".ory-b-cal-h { color: @ory_muted2; font-size: 9.6px; }" +
            ".ory-b-cal-hl { color: @ory_muted2; font-size: 10.5px; padding-right: 4px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-b-cal-slot { min-height: 26px; padding: 2px; border-radius: 0; background: none; box-shadow: none; border: none; }" +
            ".ory-b-cal-slot.hour { border-bottom: 1px solid @ory_border2; }" +
            ".ory-b-cal-slot:hover { background-color: @ory_card_b; }" +
            ".ory-b-choose { padding: 18px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-b-choose:hover { border-color: @ory_accent; }" +
            // agenda views (web 02/11)
            ".ory-ag-nav { min-height: 0; min-width: 0; padding: 6px 10px; border-radius: 8px; background-color: @ory_card_a; border: 1px solid @ory_border; color: @ory_text; font-size: 12.8px; font-weight: 400; box-shadow: none; }" +
            ".ory-ag-lbl { color: @ory_text; font-size: 15.2px; font-weight: 700; margin: 0 6px; }" +
            ".ory-ag-gc { border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-ag-top { border-bottom: 1px solid @ory_border2; }" +
            ".ory-ag-dh { min-height: 0; padding: 8px 0 10px 0; border-radius: 0; background: none; border: none; box-shadow: none; font-weight: 400; }" +
            ".ory-ag-dh-w { color: @ory_muted; font-size: 11.2px; letter-spacing: 0.5px; }" +
            ".ory-ag-dh-n { border-radius: 999px; color: @ory_text; font-size: 20px; }" +
            ".ory-ag-dh.td .ory-ag-dh-w { color: @ory_accent; }" +
            ".ory-ag-dh.td .ory-ag-dh-n { background-color: @ory_accent; color: #ffffff; }" +
            ".ory-ag-adc { padding: 2px; border-left: 1px solid @ory_border2; }" +
            ".ory-ag-hl { color: @ory_muted; font-size: 10.9px; }" +
            ".ory-ag-col { border-left: 1px solid @ory_border2; }" +
            ".ory-ag-hr { background-color: @ory_border2; }" +
            ".ory-ag-free { background-color: rgba(34,197,94,0.06); }" +
            ".ory-ag-ev { min-height: 0; min-width: 0; padding: 3px 6px; border-radius: 6px; background-color: @ory_accent; color: #ffffff; font-size: 11.8px; font-weight: 400; border: 1px solid @ory_card; box-shadow: none; }" +
            ".ory-ag-ev.ev { background-color: #16a34a; }" +
            ".ory-ag-ev.done, .ory-ag-it.done { opacity: 0.55; }" +
            ".ory-ag-ev-t { color: #ffffff; font-size: 11.8px; font-weight: 600; }" +
            ".ory-ag-ev-s { color: #ffffff; opacity: 0.9; font-size: 11.2px; }" +
            ".ory-ag-now { background-color: #ef4444; }" +
            ".ory-ag-now-dot { background-color: #ef4444; border-radius: 999px; }" +
            ".ory-ag-mh { color: @ory_muted; font-size: 11.8px; }" +
            ".ory-ag-mc { min-height: 92px; padding: 6px; border-radius: 10px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-ag-mc.td { border-color: @ory_accent; }" +
            ".ory-ag-mc.out { opacity: 0.45; }" +
            ".ory-ag-mc-n { color: @ory_text; font-size: 12.5px; font-weight: 700; margin-bottom: 4px; }" +
            ".ory-ag-it { min-height: 0; padding: 3px 6px; margin-bottom: 3px; border-radius: 8px; border: none; border-left: 3px solid @ory_accent; background-color: @ory_bg; box-shadow: none; font-weight: 400; }" +
            ".ory-ag-it.ev { border-left-color: #22c55e; }" +
            ".ory-ag-it:hover { background-color: @ory_card; }" +
            ".ory-ag-it-t { color: @ory_text; font-size: 11.5px; font-weight: 600; }" +
            ".ory-ag-it-s { color: @ory_muted; font-size: 11px; }" +
            ".ory-ag-more { color: @ory_accent; font-size: 11.2px; }" +
            "popover.ory-ag-pop > contents { padding: 10px 16px 16px 16px; border-radius: 14px; background-color: @ory_card; border: 1px solid @ory_border; }" +
            ".ory-ag-rb { min-width: 34px; min-height: 34px; padding: 0; border-radius: 999px; background: none; border: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-ag-rb:hover { background-color: @ory_card_a; color: @ory_text; }" +
            ".ory-ag-dot { border-radius: 4px; background-color: @ory_accent; margin-top: 6px; }" +
            ".ory-ag-dot.ev { background-color: #16a34a; }" +
            ".ory-ag-pt { color: @ory_text; font-size: 18.4px; }" +
            ".ory-ag-pw { color: @ory_muted; font-size: 13.8px; }" +
            ".ory-ag-pr { color: @ory_text; font-size: 14px; }" +
            ".ory-ag-pi { color: @ory_muted; margin-top: 3px; }" +
            "popover.ory-ag-menu > contents { padding: 6px; border-radius: 12px; background-color: @ory_card; border: 1px solid @ory_border; }" +
            ".ory-ag-mi { min-height: 0; padding: 10px 12px; border-radius: 9px; background: none; border: none; box-shadow: none; font-weight: 400; }" +
            ".ory-ag-mi:hover { background-color: @ory_card_a; }" +
            ".ory-ag-mi-t { color: @ory_text; font-size: 14px; font-weight: 600; }" +
            ".ory-ag-mi-h { color: @ory_muted; font-size: 12.2px; }" +
            ".ory-ag-accent { color: @ory_accent; }" +
            ".ory-ag-green { color: #22c55e; }" +
            "menubutton.ory-ag-add > button { min-height: 0; padding: 8px 14px; border-radius: 10px; background-color: @ory_accent; color: #ffffff; border: 1px solid @ory_accent; font-size: 13px; font-weight: 600; box-shadow: none; }" +
            ".ory-ag-banner { padding: 14px 16px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_accent; }" +
            ".ory-ag-banner-t { color: @ory_text; font-size: 14px; }" +
            ".ory-ag-x { min-height: 0; min-width: 0; padding: 6px 8px; border-radius: 8px; background: none; border: none; box-shadow: none; color: @ory_muted; }" +
            // brain kits
            ".ory-bk-h1 { color: @ory_text_strong; font-size: 22px; font-weight: 700; }" +
            ".ory-bk-sub { color: @ory_muted; font-size: 13.6px; }" +
            ".ory-bk-card { border-radius: 16px; background-color: @ory_tile_bg; border: 1px solid @ory_tile_border; padding: 22px 26px 24px 26px; }" +
            ".ory-bk-sectitle { color: @ory_link; font-size: 12.8px; font-weight: 600; letter-spacing: 1px; padding-bottom: 12px; margin-bottom: 14px; border-bottom: 1px solid @ory_border; }" +
            ".ory-bk-label { color: @ory_text2; font-size: 13px; }" +
            ".ory-bk-hint { color: @ory_muted2; font-size: 12px; }" +
            ".ory-bk-muted { color: @ory_muted2; font-size: 13px; }" +
            ".ory-bk-small { color: @ory_text2; font-size: 12.8px; }" +
            ".ory-bk-tiny { color: @ory_muted2; font-size: 11.5px; }" +
            ".ory-bk-strong { color: @ory_text; font-size: 13.6px; font-weight: 600; }" +
            ".ory-bk-italic { color: @ory_muted; font-size: 12.5px; font-style: italic; }" +
            ".ory-bk-price { color: @ory_ok; font-size: 13px; font-weight: 600; }" +
            ".ory-bk-field { min-height: 36px; border-radius: 8px; background-color: @ory_field_bg; border: 1px solid @ory_border; color: @ory_text; box-shadow: none; }" +
            ".ory-bk-areabox { border-radius: 8px; background-color: @ory_field_bg; border: 1px solid @ory_border; }" +
            ".ory-bk-area, .ory-bk-area text { background: none; color: @ory_text; font-size: 14px; padding: 9px 12px; }" +
            ".ory-bk-placeholder { color: @ory_muted3; font-size: 14px; }" +
            ".ory-bk-invite { color: @ory_text2; font-size: 13.5px; }" +
            ".ory-bk-emoji { font-size: 22px; }" +
            ".ory-bk-count { color: @ory_muted3; font-size: 11.7px; }" +
            ".ory-bk-count-pill { color: @ory_muted; font-size: 11.5px; background-color: @ory_border; border-radius: 999px; padding: 1px 8px; }" +
            ".ory-bk-btn { padding: 7px 14px; min-height: 0; border-radius: 8px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; font-weight: 400; font-size: 13.3px; box-shadow: none; }" +
            ".ory-bk-btn:hover { border-color: @ory_accent; }" +
            ".ory-bk-btn .ory-bk-btnicon { color: @ory_link; }" +
            ".ory-bk-btn.danger, .ory-bk-btn.danger .ory-bk-btnicon { color: @ory_danger; }" +
            ".ory-bk-btn.discover { background-image: linear-gradient(135deg, #7c3aed, @ory_accent); border: none; }" +
            ".ory-bk-btn.discover .ory-bk-btnicon { color: #ffffff; }" +
            ".ory-bk-save { min-height: 42px; border-radius: 10px; color: #ffffff; font-weight: 700; font-size: 14px; background-image: linear-gradient(90deg, #5b6ef5, #7b3fdb); box-shadow: none; border: none; }" +
            ".ory-bk-item { padding: 10px 12px; border-radius: 10px; background-color: @ory_field_bg; border: 1px solid @ory_border; }" +
            ".ory-bk-sublink { padding: 4px 0; border-bottom: 1px solid @ory_border2; }" +
            ".ory-bk-form { margin-top: 16px; padding: 16px; border-radius: 12px; background-color: @ory_bg; border: 1px solid @ory_border; }" +
            ".ory-bk-thumb { border-radius: 8px; border: 1px solid @ory_border; }" +
            ".ory-bk-x { min-width: 20px; min-height: 20px; padding: 0; margin: -4px -4px 0 0; border-radius: 999px; background-color: #c0392b; color: #ffffff; font-size: 13px; box-shadow: none; border: none; }" +
            ".ory-bk-video { color: #5b8def; }" +
            ".ory-bk-day { font-size: 11px; padding: 2px 8px; border-radius: 999px; border: 1px solid @ory_chip_border; background-color: @ory_chip_bg; color: @ory_muted2; }" +
            ".ory-bk-day.on { border-color: @ory_accent; background-color: @ory_chip_on_bg; color: @ory_link; }" +
            // brain kits: navigation, chat preview, kits
            ".ory-bk-nav { padding: 24px 10px 20px 14px; border-right: 1px solid @ory_border2; }" +
            ".ory-bk-navtitle { color: @ory_muted2; font-size: 11.5px; font-weight: 700; letter-spacing: 1px; margin: 0 0 10px 6px; }" +
            ".ory-bk-navitem { padding: 8px; border-radius: 8px; background: none; box-shadow: none; color: @ory_text2; font-weight: 400; font-size: 13.5px; }" +
            ".ory-bk-navitem:hover { background-color: @ory_card; }" +
            ".ory-bk-navicon { color: @ory_link; }" +
            ".ory-bk-chat { border-radius: 16px; border: 1px solid @ory_border; background-color: @ory_bg_b; }" +
            ".ory-bk-chathead { padding: 10px 14px; background-color: @ory_card_a; border-bottom: 1px solid @ory_border; border-radius: 16px 16px 0 0; }" +
            ".ory-bk-chatname { color: @ory_text; font-size: 14.5px; font-weight: 700; }" +
            ".ory-bk-live { color: @ory_ok; font-size: 10.5px; }" +
            ".ory-bk-chatsub { color: @ory_muted2; font-size: 10.5px; }" +
            ".ory-bk-chatbar { padding: 9px 10px; background-color: @ory_card_a; border-top: 1px solid @ory_border; }" +
            ".ory-bk-chatinput { min-height: 34px; border-radius: 18px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; padding: 0 12px; box-shadow: none; }" +
            ".ory-bk-send { min-width: 36px; min-height: 36px; padding: 0; border-radius: 999px; background-color: @ory_accent; color: #ffffff; box-shadow: none; border: none; }" +
            ".ory-bk-chatfoot { padding: 0 10px 8px 10px; background-color: @ory_card_a; border-radius: 0 0 16px 16px; }" +
            ".ory-bk-foot { color: @ory_muted3; font-size: 10px; }" +
            ".ory-bk-in { padding: 7px 11px; border-radius: 10px 10px 10px 2px; background-color: @ory_bubble_in; color: @ory_text2; font-size: 13px; }" +
            ".ory-bk-out { padding: 7px 11px; border-radius: 10px 10px 2px 10px; background-color: @ory_bubble_out; color: @ory_text2; font-size: 13px; }" +
            ".ory-bk-note { padding: 3px 12px; margin: 8px 0; border-radius: 8px; background-color: @ory_card; color: @ory_muted; font-size: 10.5px; }" +
            ".ory-bk-empty { margin: 12px 4px; padding: 24px 14px; border-radius: 14px; border: 1px dashed @ory_border3; background-color: @ory_chip_on_bg; }" +
            ".ory-bk-emptyt { color: @ory_text; font-size: 14px; font-weight: 700; }" +
            ".ory-bk-emptyp { color: @ory_muted; font-size: 12px; }" +
            ".ory-bk-arrow { color: @ory_accent; font-size: 22px; }" +
            ".ory-bk-kit { padding: 16px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-bk-kit:hover { border-color: @ory_accent; }" +
            ".ory-bk-kit.sel { border-color: @ory_link; background-color: @ory_chip_on_bg; }" +
            ".ory-bk-kiticon { min-width: 40px; min-height: 40px; border-radius: 10px; background-color: @ory_card; color: @ory_link; }" +
            ".ory-bk-kitname { color: @ory_text; font-size: 15px; font-weight: 700; }" +
            ".ory-bk-kitdesc { color: @ory_muted; font-size: 12.8px; }" +
            ".ory-bk-kitempty, .ory-bk-kitpanel { padding: 20px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border; }" +
            ".ory-bk-kitempty { padding: 28px 22px; border-style: dashed; }" +
            ".ory-bk-kitblock { margin-top: 14px; padding-top: 14px; border-top: 1px solid @ory_border; }" +
            ".ory-bk-demo { padding: 9px 12px; border-radius: 9px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; font-weight: 600; font-size: 12.8px; box-shadow: none; }" +
            ".ory-bk-demo.pri { background-color: @ory_accent; border-color: @ory_accent; color: #ffffff; }" +
            ".ory-bk-warn { margin-top: 14px; padding: 10px 12px; border-radius: 10px; border: 1px solid #f59e0b; background-color: rgba(245, 158, 11, 0.1); }" +
            ".ory-bk-warnicon { color: #f59e0b; }" +
            ".ory-bk-warntext { color: @ory_warn; font-size: 12px; }" +
            "entry.ory-bk-field.miss { border-color: #dc2626; }" +
            ".ory-bk-nlcard { padding: 16px; border-radius: 16px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-bk-nlbtn { padding: 9px 18px; border-radius: 10px; color: #ffffff; font-weight: 600; font-size: 14px; background-image: linear-gradient(90deg, #5b6ef5, #7b3fdb); box-shadow: none; border: none; }" +
            ".ory-bk-nlghost { padding: 9px 16px; border-radius: 10px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_link; font-weight: 600; font-size: 14px; box-shadow: none; }" +
            ".ory-bk-nlghost.danger { color: @ory_danger; border-color: @ory_danger; }" +
            ".ory-bk-nlitem { padding: 12px 14px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-bk-nlitem.on { border: 2px solid @ory_accent; }" +
            ".ory-bk-busy { color: @ory_link; font-size: 13px; }" +
            // email preview
            ".ory-mail-bg { border-radius: 16px; background-color: #f3f4f6; border: 1px solid @ory_border2; min-height: 200px; }" +
            ".ory-mail { background-color: #ffffff; border-radius: 12px; }" +
            ".ory-mail-empty { color: #6b7280; font-size: 14px; }" +
            ".ory-mail-brand { font-family: Arial, Helvetica, sans-serif; font-size: 22px; font-weight: 700; color: #111827; }" +
            ".ory-mail-small { font-family: Arial, Helvetica, sans-serif; font-size: 13px; color: #6b7280; }" +
            ".ory-mail-title { font-family: Arial, Helvetica, sans-serif; font-size: 26px; font-weight: 700; color: #111827; }" +
            ".ory-mail-h2 { font-family: Arial, Helvetica, sans-serif; font-size: 20px; font-weight: 700; color: #111827; }" +
            ".ory-mail-p { font-family: Arial, Helvetica, sans-serif; font-size: 16px; color: #374151; }" +
            ".ory-mail-btn { padding: 13px 26px; border-radius: 8px; color: #ffffff; font-family: Arial, Helvetica, sans-serif; font-size: 16px; font-weight: 700; box-shadow: none; border: none; }" +
            ".ory-mail-quote { border-left: 4px solid #4f46e5; padding: 6px 0 6px 16px; }" +
            ".ory-mail-quotetext { font-family: Arial, Helvetica, sans-serif; font-size: 17px; font-style: italic; color: #374151; }" +
            ".ory-mail-line { background-color: #e5e7eb; min-height: 1px; }" +
            ".ory-mail-pname { font-family: Arial, Helvetica, sans-serif; font-size: 16px; font-weight: 700; color: #111827; }" +
            ".ory-mail-pdesc { font-family: Arial, Helvetica, sans-serif; font-size: 14px; color: #4b5563; }" +
            ".ory-mail-foot { padding: 22px 30px 26px 30px; background-color: #f9fafb; border-top: 1px solid #e5e7eb; border-radius: 0 0 12px 12px; }" +
            ".ory-mail-footbold { font-family: Arial, Helvetica, sans-serif; font-size: 13px; font-weight: 700; color: #374151; }" +
            ".ory-mail-foottext { font-family: Arial, Helvetica, sans-serif; font-size: 13px; color: #6b7280; }" +
            ".ory-mail-link { padding: 0; min-height: 0; background: none; box-shadow: none; font-size: 13px; font-weight: 400; }" +
            // act A
            ".ory-aa-h1 { font-size: 20.8px; font-weight: 700; color: @ory_text_strong; }" +
            ".ory-aa-sub { color: @ory_muted; font-size: 13.4px; }" +
            ".ory-aa-cyan { color: @ory_cyan; }" +
            ".ory-aa-muted { color: @ory_muted; font-size: 13px; }" +
            ".ory-aa-muted-s { color: @ory_muted; font-size: 12px; }" +
            ".ory-aa-tiny { color: @ory_muted2; font-size: 11.5px; }" +
            ".ory-aa-dash { color: @ory_muted2; font-size: 14px; }" +
            ".ory-aa-bold { color: @ory_text; font-weight: 700; }" +
            ".ory-aa-strong { color: @ory_text; font-weight: 600; font-size: 13px; }" +
            ".ory-aa-name { color: @ory_text_strong; font-weight: 700; font-size: 18.4px; }" +
            ".ory-aa-coach { color: @ory_text; font-size: 14.4px; }" +
            ".ory-aa-btn { min-height: 0; padding: 8px 14px; border-radius: 10px; background-color: @ory_accent; color: #ffffff; border: 1px solid @ory_accent; font-weight: 600; font-size: 13px; box-shadow: none; }" +
            ".ory-aa-btn.ghost { background: none; color: @ory_text; border-color: @ory_border; }" +
            ".ory-aa-btn.ghost:hover { border-color: @ory_accent; }" +
            ".ory-aa-btn.danger { background: none; color: @ory_warn; border-color: @ory_warn; }" +
            ".ory-aa-btn.ok { background-color: @ory_ok_bg; color: @ory_ok; border-color: @ory_ok; }" +
            ".ory-aa-act { min-height: 0; min-width: 0; padding: 5px 8px; border-radius: 8px; background: none; border: 1px solid @ory_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-aa-act:hover { color: @ory_text; border-color: @ory_accent; }" +
            ".ory-aa-chip { min-height: 0; padding: 5px 12px; border-radius: 999px; background-color: @ory_card_a; border: 1px solid @ory_border; color: @ory_muted; font-size: 11.84px; font-weight: 400; box-shadow: none; }" +
            ".ory-aa-chip.on { border-color: @ory_accent; color: @ory_text; background-color: @ory_bg; }" +
            ".ory-aa-tag { border-radius: 999px; padding: 1px 9px; font-size: 10.9px; border: 1px solid @ory_border; color: @ory_muted; }" +
            ".ory-aa-tag.info { color: @ory_cyan; border-color: @ory_accent; }" +
            ".ory-aa-tag.ok { color: @ory_ok; border-color: @ory_ok; }" +
            ".ory-aa-tag.warn { color: @ory_warn; border-color: @ory_warn; }" +
            ".ory-aa-tag.accent { color: @ory_accent_soft; border-color: @ory_accent; }" +
            ".ory-aa-field { min-height: 34px; border-radius: 8px; background-color: @ory_field_bg; border: 1px solid @ory_border; color: @ory_text; font-size: 13.6px; }" +
            ".ory-aa-areabox { border-radius: 8px; border: 1px solid @ory_border; background-color: @ory_field_bg; }" +
            ".ory-aa-area, .ory-aa-area text { background: none; color: @ory_text; font-size: 13.6px; }" +
            ".ory-aa-box { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 12px; padding: 14px; }" +
            ".ory-aa-box0 { background-color: @ory_card_a; border: 1px solid @ory_border2; border-radius: 12px; }" +
            ".ory-aa-sec-t { color: @ory_text2; font-size: 12.5px; font-weight: 700; letter-spacing: 0.7px; }" +
            ".ory-aa-frow { padding: 8px 0; border-bottom: 1px solid @ory_border; }" +
            ".ory-aa-flabel { color: @ory_muted; font-size: 12.8px; }" +
            ".ory-aa-fval { color: @ory_text; font-size: 14.4px; }" +
            ".ory-aa-pen { min-height: 0; min-width: 0; padding: 5px 8px; border-radius: 7px; background: none; border: 0; color: @ory_muted; box-shadow: none; }" +
            ".ory-aa-pen:hover { color: @ory_accent; background-color: @ory_card; }" +
            ".ory-aa-ok { min-height: 0; padding: 8px 11px; border-radius: 8px; background-color: @ory_accent; color: #ffffff; border: 0; box-shadow: none; }" +
            ".ory-aa-no { min-height: 0; padding: 8px 11px; border-radius: 8px; background-color: @ory_card; color: @ory_muted; border: 0; box-shadow: none; }" +
            ".ory-aa-link { min-height: 0; padding: 0; background: none; box-shadow: none; color: @ory_accent; font-weight: 400; }" +
            ".ory-aa-table { padding: 0 12px; }" +
            ".ory-aa-cell { padding: 10px 0; }" +
            ".ory-aa-th { color: @ory_muted2; font-size: 10.9px; font-weight: 600; letter-spacing: 0.6px; }" +
            ".ory-aa-sep { background-color: @ory_border2; min-height: 1px; }" +
            ".ory-aa-ava { border-radius: 999px; background-color: @ory_accent; color: #ffffff; font-weight: 700; font-size: 14px; }" +
            ".ory-aa-ava.grad { background-image: linear-gradient(135deg, @ory_accent, @ory_cyan); font-size: 12.5px; }" +
            ".ory-aa-photo { border-radius: 999px; }" +
            ".ory-aa-cam { min-width: 24px; min-height: 24px; padding: 0; border-radius: 999px; background-color: @ory_accent; color: #ffffff; border: 2px solid @ory_card_a; box-shadow: none; }" +
            ".ory-aa-tagchip { padding: 2px 4px 2px 9px; border-radius: 999px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; font-size: 12.8px; }" +
            ".ory-aa-x { min-height: 0; min-width: 0; padding: 0 4px; background: none; border: 0; box-shadow: none; color: @ory_muted; }" +
            ".ory-aa-hist { color: @ory_text; font-size: 13px; }" +
            ".ory-aa-histrow { padding: 6px 0; border-radius: 0; background: none; box-shadow: none; font-weight: 400; }" +
            ".ory-aa-histrow.line { border-bottom: 1px solid @ory_border; }" +
            ".ory-aa-ai { padding: 14px; border-radius: 12px; border: 1px solid rgba(91,110,245,0.45); background-image: linear-gradient(135deg, rgba(91,110,245,0.16), rgba(123,63,219,0.12)); }" +
            ".ory-aa-kpi { padding: 10px 12px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-aa-kpi:hover { border-color: @ory_accent; }" +
            ".ory-aa-kpi-v { color: @ory_text; font-size: 20.8px; font-weight: 700; }" +
            ".ory-aa-card-t { color: @ory_text; font-size: 13.8px; font-weight: 700; }" +
            ".ory-aa-cardhead { min-height: 0; padding: 0; background: none; box-shadow: none; border: 0; font-weight: 400; }" +
            ".ory-aa-empty { color: @ory_muted2; font-size: 13.4px; }" +
            // item type badges
            ".ory-aa-kind { border-radius: 4px; padding: 0 6px 1px 6px; color: #ffffff; font-size: 11px; }" +
            ".ory-aa-kind.booking { background-color: #22c55e; } .ory-aa-kind.meeting { background-color: #7b3fdb; } .ory-aa-kind.task { background-color: #f0b429; }" +
            ".ory-aa-kind.followup { background-color: #4f6ff5; } .ory-aa-kind.event { background-color: #0e9f6e; }" +
            ".ory-aa-warn { color: @ory_warn; }" +
            ".ory-aa-conv { min-height: 0; padding: 8px 12px; border-radius: 10px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-aa-conv:hover { border-color: @ory_accent; }" +
            ".ory-aa-conv.sel { border-color: @ory_cyan; background-color: @ory_card_b; }" +
            ".ory-aa-who { color: @ory_text; font-weight: 600; font-size: 13.4px; }" +
            ".ory-aa-num { color: @ory_cyan; font-size: 11.2px; }" +
            ".ory-aa-when { color: @ory_muted2; font-size: 10.6px; }" +
            ".ory-aa-chch { min-height: 0; padding: 5px 11px; border-radius: 999px; background-color: @ory_card_a; border: 1px solid @ory_border; color: @ory_muted; font-size: 12.5px; font-weight: 600; box-shadow: none; }" +
            ".ory-aa-chch.on { background-color: @ory_accent; border-color: @ory_accent; color: #ffffff; }" +
            ".ory-aa-pill { border-radius: 7px; padding: 1px 8px; font-size: 9.9px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_muted; }" +
            ".ory-aa-pill.sold { background-color: @ory_ok_bg; color: @ory_ok; border-color: @ory_ok; font-weight: 700; }" +
            ".ory-aa-pill.booked { background-color: @ory_ok_bg; color: @ory_ok; border-color: @ory_ok; }" +
            ".ory-aa-pill.pending { color: @ory_warn; border-color: @ory_warn; }" +
            ".ory-aa-pane { border-radius: 14px; border: 1px solid @ory_border; background-color: @ory_bg2; }" +
            ".ory-aa-pane-h { padding: 16px 18px; border-bottom: 1px solid @ory_border; border-radius: 14px 14px 0 0; background-image: linear-gradient(135deg, rgba(79,111,245,0.13), rgba(0,168,196,0.13)); }" +
            ".ory-aa-pane-name { color: @ory_text; font-weight: 700; font-size: 15.2px; }" +
            ".ory-aa-ident { min-height: 0; padding: 0; background: none; box-shadow: none; color: @ory_muted2; font-size: 12.2px; font-weight: 400; }" +
            ".ory-aa-sq { min-width: 34px; min-height: 34px; padding: 0; border-radius: 10px; background-color: @ory_card; border: 1px solid @ory_border3; box-shadow: none; color: @ory_accent_soft; }" +
            ".ory-aa-sq.danger { color: @ory_danger; }" +
            ".ory-aa-sq.muted { color: @ory_muted; }" +
            ".ory-aa-airow { padding: 11px 18px; border-bottom: 1px solid @ory_border; }" +
            ".ory-aa-msgs { padding: 16px; }" +
            ".ory-aa-in, .ory-aa-out { padding: 7px 11px; color: @ory_text; font-size: 12.8px; }" +
            ".ory-aa-in { background-color: @ory_bubble_in; border-radius: 10px 10px 10px 2px; }" +
            ".ory-aa-out { background-color: @ory_bubble_out; border-radius: 10px 10px 2px 10px; }" +
            ".ory-aa-day { background-color: @ory_card; color: @ory_muted; font-size: 10.6px; border-radius: 8px; padding: 3px 12px; }" +
            ".ory-aa-time { color: #7fb3a5; font-size: 9.9px; }" +
            ".ory-aa-clair { color: @ory_accent_soft; font-size: 11.2px; font-weight: 700; }" +
            ".ory-aa-media { min-height: 0; padding: 0; background: none; box-shadow: none; color: @ory_cyan; font-weight: 400; font-size: 12.8px; }" +
            ".ory-aa-composer { padding: 12px 14px; background-color: @ory_bg; border-top: 1px solid @ory_border; border-radius: 0 0 14px 14px; }" +
            ".ory-aa-round { min-width: 38px; min-height: 38px; padding: 0; border-radius: 999px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-aa-round.send { background-color: @ory_accent; border-color: @ory_accent; color: #ffffff; }" +
            ".ory-aa-round.rec { background-color: @ory_danger_bg; border-color: #ef4444; color: #ffffff; }" +
            ".ory-aa-reply { min-height: 38px; border-radius: 20px; background-color: @ory_card; border: 1px solid @ory_border; color: @ory_text; padding: 0 16px; font-size: 13.8px; }" +
            ".ory-aa-hint { color: @ory_muted2; font-size: 10.9px; }" +
            ".ory-aa-recbtn { padding: 4px 10px; border-radius: 999px; border: 1px solid @ory_border; background: @ory_bg; min-height: 0; }" +
            ".ory-aa-pick { border-radius: 14px; border: 1px dashed @ory_border; background-color: @ory_card_a; color: @ory_muted2; font-size: 13.8px; }" +
            ".ory-aa-consent { padding: 20px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border; }" +
            ".ory-aa-consent-t { color: @ory_text; font-weight: 700; font-size: 16px; }" +
            ".ory-aa-consent-btn { min-height: 0; padding: 10px 18px; border-radius: 10px; background-color: @ory_cyan; color: #04121f; font-weight: 700; border: 0; box-shadow: none; }" +
            ".ory-aa-hide { min-height: 0; padding: 0; background: none; box-shadow: none; color: @ory_muted2; font-size: 12.2px; font-weight: 400; }" +
            // connect, meet and bill
            ".ory-cmb-h1 { color: @ory_text_strong; font-size: 24px; font-weight: 700; }" +
            ".ory-cmb-h2 { color: @ory_text_strong; font-size: 22px; font-weight: 700; }" +
            ".ory-cmb-sub { color: @ory_muted; font-size: 14px; }" +
            ".ory-cmb-muted { color: @ory_muted; font-size: 13px; }" +
            ".ory-cmb-text { color: @ory_text2; font-size: 13px; }" +
            ".ory-cmb-text link, .ory-cmb-muted link { color: @ory_accent; }" +
            ".ory-cmb-accent { color: @ory_accent; }" +
            ".ory-cmb-accent-text { color: @ory_accent; font-size: 12.5px; }" +
            ".ory-cmb-ok { color: @ory_ok; }" +
            ".ory-cmb-warn { color: @ory_warn; }" +
            ".ory-cmb-warntext { color: @ory_warn; font-size: 13.5px; }" +
            ".ory-cmb-danger { color: @ory_danger; font-size: 13.5px; font-weight: 600; }" +
            ".ory-cmb-saved { color: @ory_ok; font-size: 12.5px; font-weight: 600; }" +
            ".ory-cmb-section { padding: 20px 22px 22px 22px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-cmb-sec-title { color: @ory_text2; font-size: 12.5px; font-weight: 700; letter-spacing: 0.7px; }" +
            ".ory-cmb-box { padding: 14px 16px; border-radius: 12px; background-color: @ory_card; border: 1px solid @ory_border2; }" +
            ".ory-cmb-box-title { color: @ory_text2; font-size: 12px; font-weight: 700; letter-spacing: 0.6px; }" +
            ".ory-cmb-num { min-width: 22px; min-height: 22px; border-radius: 11px; background-color: @ory_chip_on_bg; color: @ory_accent; font-size: 11px; font-weight: 700; }" +
            ".ory-cmb-label { color: @ory_text2; font-size: 12.5px; font-weight: 600; }" +
            ".ory-cmb-entry { min-height: 34px; }" +
            ".ory-cmb-btn { padding: 8px 16px; border-radius: 10px; font-weight: 600; font-size: 13.5px; box-shadow: none; }" +
            ".ory-cmb-btn.primary { background-color: @ory_primary; color: #ffffff; border: 1px solid @ory_primary; }" +
            ".ory-cmb-btn.secondary { background-color: @ory_card; color: @ory_text; border: 1px solid @ory_border2; }" +
            ".ory-cmb-btn.danger { background-color: @ory_danger_bg; color: @ory_danger; border: 1px solid @ory_danger; }" +
            ".ory-cmb-btn:disabled { opacity: 0.55; }" +
            ".ory-cmb-chip { padding: 4px 11px; min-height: 0; border-radius: 8px; font-size: 11.84px; font-weight: 400; background-color: @ory_chip_bg; border: 1px solid @ory_chip_border; color: @ory_muted; box-shadow: none; }" +
            ".ory-cmb-chip.on { background-color: @ory_chip_on_bg; border-color: @ory_accent; color: @ory_link; font-weight: 600; }" +
            ".ory-cmb-status { padding: 10px 14px; border-radius: 10px; background-color: @ory_card; }" +
            ".ory-cmb-status-text { color: @ory_text; font-size: 13.5px; }" +
            ".ory-cmb-dot-on { color: @ory_ok; }" +
            ".ory-cmb-dot-off { color: @ory_muted2; }" +
            ".ory-cmb-dot-warn { color: #fb923c; }" +
            ".ory-cmb-row-title { color: @ory_text; font-size: 14px; font-weight: 600; }" +
            ".ory-cmb-toggle { padding: 10px 0; }" +
            ".ory-cmb-line { background-color: @ory_border2; min-height: 1px; }" +
            ".ory-cmb-logo { border-radius: 999px; background-color: @ory_chip_on_bg; }" +
            ".ory-cmb-logo.on { background-color: @ory_ok_bg; }" +
            ".ory-cmb-pill { font-size: 11.5px; padding: 3px 9px; border-radius: 10px; background-color: @ory_card; border: 1px solid @ory_border2; color: @ory_muted; }" +
            ".ory-cmb-pill.accent { background-color: @ory_chip_on_bg; color: @ory_accent; }" +
            ".ory-cmb-pill.ok { background-color: @ory_ok_bg; color: @ory_ok; }" +
            ".ory-cmb-card { padding: 16px 12px 14px 12px; border-radius: 14px; background-color: @ory_card; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-cmb-card:hover { border-color: @ory_accent; }" +
            ".ory-cmb-card.on { background-color: @ory_ok_bg; border-color: @ory_ok; }" +
            ".ory-cmb-card.soon { opacity: 0.55; }" +
            ".ory-cmb-card-name { color: @ory_text_strong; font-size: 14px; font-weight: 700; }" +
            ".ory-cmb-card-desc { color: @ory_muted; font-size: 12px; }" +
            ".ory-cmb-link { color: @ory_link; font-size: 12.5px; font-weight: 600; }" +
            ".ory-cmb-active-tag { padding: 5px 12px; border-radius: 14px; background-color: @ory_ok_bg; border: 1px solid @ory_ok; color: @ory_text; font-weight: 400; font-size: 12.5px; box-shadow: none; }" +
            ".ory-cmb-back { background: none; box-shadow: none; padding: 0; color: @ory_muted; font-weight: 400; }" +
            ".ory-cmb-linkbtn { background: none; box-shadow: none; padding: 0; color: @ory_muted; font-weight: 400; font-size: 13px; }" +
            ".ory-cmb-okbtn { background: none; box-shadow: none; padding: 0; color: @ory_ok; font-weight: 600; font-size: 13px; }" +
            ".ory-cmb-code { padding: 12px; border-radius: 9px; background-color: @ory_field_bg; border: 1px solid @ory_border2; color: @ory_accent_soft; font-family: monospace; font-size: 12px; }" +
            ".ory-cmb-pair-code { padding: 16px 22px; border-radius: 12px; border: 1px solid #25d366; color: #25d366; font-family: monospace; font-size: 32px; font-weight: 800; letter-spacing: 6px; }" +
            ".ory-cmb-or { color: @ory_muted; font-size: 11.5px; font-weight: 700; letter-spacing: 1px; }" +
            ".ory-cmb-topline { border-top: 1px solid @ory_border2; padding-top: 14px; }" +
            ".ory-act-title { color: @ory_text_strong; font-size: 22px; font-weight: 800; }" +
            ".ory-act-muted { color: @ory_muted; font-size: 13.5px; }" +
            ".ory-act-text { color: @ory_text; font-size: 14px; }" +
            ".ory-act-av { border-radius: 50%; background-color: #ffffff; padding: 4px; }" +
            ".ory-act1-badge { background-color: #25d366; color: #ffffff; border-radius: 50%; min-width: 22px; min-height: 22px; }" +
            ".ory-act-op { padding: 16px; border-radius: 18px; border: 1px solid @ory_border; background-color: rgba(255, 255, 255, 0.02); }" +
            ".ory-act-op.rec { border-color: rgba(37, 211, 102, 0.55); background-color: rgba(37, 211, 102, 0.08); }" +
            ".ory-act-ic { border-radius: 14px; background-color: rgba(37, 211, 102, 0.16); color: #25d366; }" +
            ".ory-act-op.rec .ory-act-ic { background-color: #25d366; color: #ffffff; }" +
            ".ory-act-optitle { color: @ory_text; font-size: 15px; font-weight: 700; }" +
            ".ory-act-tag { background-color: #25d366; color: #0b3d22; border-radius: 9px; padding: 2px 8px; font-size: 10.5px; font-weight: 800; }" +
            ".ory-act-pri { background: #25d366; color: #04210f; border-radius: 12px; padding: 8px 16px; font-weight: 700; box-shadow: none; }" +
            ".ory-act-sec { background: none; color: @ory_text; border: 1px solid @ory_border2; border-radius: 12px; padding: 8px 16px; font-weight: 700; box-shadow: none; }" +
            ".ory-act-o { color: @ory_muted; font-size: 11.5px; letter-spacing: 0.07em; }" +
            ".ory-act-ch { background: none; border: 1px solid @ory_border2; border-radius: 16px; padding: 5px 12px; box-shadow: none; }" +
            ".ory-act-team { padding: 16px; border-radius: 18px; background-color: rgba(99, 102, 241, 0.08); border: 1px solid rgba(99, 102, 241, 0.25); }" +
            ".ory-act-ok { color: #25d366; font-weight: 700; font-size: 13.5px; }" +
            ".ory-act-later { background: none; box-shadow: none; color: @ory_muted; text-decoration: underline; }" +
            // read-only entries without a text box
            "entry.ory-pv-ro, textview.ory-pv-ro, textview.ory-pv-ro text, .ory-pv-ro { border: none; background: none; box-shadow: none; outline: none; padding-left: 0; }" +
            ".ory-cost-tag { color: @ory_muted; font-size: 10.9px; }" +
            ".ory-cmb-oncard { padding: 14px 16px; border-radius: 12px; border: 1px solid @ory_border2; background-color: rgba(34, 197, 94, 0.08); }" +
            ".ory-cmb-oncard-title { color: @ory_text_strong; font-size: 14px; font-weight: 700; }" +
            ".ory-cmb-req { color: #ef4444; font-size: 12.5px; font-weight: 600; }" +
            ".ory-cmb-okcard { padding: 10px 12px; border-radius: 9px; border: 1px solid @ory_ok; }" +
            ".ory-cmb-plaincard { padding: 10px 12px; border-radius: 9px; border: 1px solid @ory_border2; }" +
            ".ory-cmb-done { padding: 12px; border-radius: 9px; background-color: rgba(34, 197, 94, 0.16); color: @ory_ok; font-weight: 700; }" +
            ".ory-cmb-btn.dashed { border-style: dashed; }" +
            ".ory-cmb-dlg-title { color: @ory_text_strong; font-size: 18px; font-weight: 700; }" +
            ".ory-cmb-linkbtn.under label { text-decoration: underline; }" +
            ".ory-cmb-cyan { color: @ory_cyan; font-size: 12.5px; font-weight: 700; letter-spacing: 0.7px; }" +
            ".ory-cmb-tile { padding: 14px 14px 12px 14px; border-radius: 12px; background-color: @ory_bg; border: 1px solid @ory_border2; }" +
            ".ory-cmb-tile.accent { border-color: @ory_accent; }" +
            ".ory-cmb-tile-name { color: @ory_text_strong; font-size: 16px; font-weight: 700; }" +
            ".ory-cmb-price { color: @ory_accent_soft; font-size: 15px; font-weight: 700; }" +
            ".ory-cmb-best { padding: 2px 8px; border-radius: 9px; background-color: @ory_primary; color: #ffffff; font-size: 10.5px; font-weight: 700; }" +
            ".ory-cmb-big { color: @ory_text_strong; font-size: 22px; font-weight: 700; }" +
            ".ory-cmb-total { color: @ory_text_strong; font-size: 17px; font-weight: 800; }" +
            ".ory-cmb-order-name { color: @ory_text_strong; font-size: 21px; font-weight: 800; }" +
            ".ory-cmb-k { color: @ory_muted; font-size: 11.5px; font-weight: 700; letter-spacing: 0.7px; }" +
            ".ory-cmb-paytile { min-width: 150px; min-height: 84px; padding: 14px; border-radius: 14px; background-color: @ory_bg; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-cmb-paytile.on { border: 2px solid @ory_accent; padding: 13px; }" +
            ".ory-cmb-listrow { padding: 12px 16px; }" +
            ".ory-cmb-listrow.line { border-top: 1px solid @ory_border2; }" +
            ".ory-cmb-listbox { border-radius: 14px; border: 1px solid @ory_border2; }" +
            ".ory-cmb-chipbox { padding: 3px 9px; border-radius: 6px; font-size: 12px; font-weight: 600; background-color: @ory_card; color: @ory_muted; }" +
            ".ory-cmb-chipbox.ok { background-color: @ory_ok_bg; color: @ory_ok; }" +
            ".ory-cmb-meet { padding: 10px 12px; border-radius: 10px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; }" +
            ".ory-cmb-meet.on { background-color: @ory_card; border-color: @ory_accent; }" +
            ".ory-cmb-livebox { padding: 8px 10px; border-radius: 10px; background-color: @ory_chip_on_bg; }" +
            ".ory-cmb-tr { padding: 10px 12px; border-radius: 10px; background-color: @ory_bg; border: 1px solid @ory_border2; }" +
            ".ory-cmb-plat { padding: 18px 8px; border-radius: 12px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 700; }" +
            ".ory-cmb-plat:hover { border-color: @ory_accent; }" +
            ".ory-cmb-h3 { color: @ory_text_strong; font-size: 16px; font-weight: 700; }" +
            ".ory-cmb-accentcard { background-color: @ory_card_b; border: 2px solid @ory_accent; }" +
            ".ory-cmb-roundpill { border-radius: 16px; padding: 6px 14px; font-size: 13px; }" +
            ".ory-cmb-cyanicon { color: @ory_cyan; }" +
            ".ory-cmb-rec { color: #ef4444; font-size: 10px; }" +
            ".ory-fs-av { border-radius: 50%; background-color: #ffffff; box-shadow: 0 0 0 2px @ory_card_a, 0 0 0 4px alpha(@ory_accent, 0.45); }" +
            ".ory-fs-title { color: @ory_text; font-size: 16px; font-weight: 700; }" +
            ".ory-fs-bar trough { min-height: 6px; border-radius: 999px; background-color: @ory_border2; }" +
            ".ory-fs-bar progress { min-height: 6px; border-radius: 999px; background-image: linear-gradient(90deg, #5b6ef5, #7b3fdb); }" +
            ".ory-fs-step { border: 1px solid @ory_border2; border-radius: 14px; padding: 12px; background-color: @ory_bg; }" +
            ".ory-fs-step.done { opacity: 0.7; }" +
            ".ory-fs-n { min-width: 26px; min-height: 26px; border-radius: 13px; background-color: @ory_card_d; color: @ory_accent; font-size: 12.5px; font-weight: 700; }" +
            ".ory-fs-n-done { min-width: 26px; min-height: 26px; border-radius: 13px; background-color: @ory_ok; color: #ffffff; font-weight: 700; }" +
            ".ory-fs-step-t { color: @ory_text; font-size: 14px; font-weight: 700; }" +
            ".ory-fs-btn { border: 1px solid @ory_border2; background: @ory_card; color: @ory_text; border-radius: 999px; padding: 6px 14px; font-weight: 600; }" +
            ".ory-fs-go { border: 1px solid @ory_accent; background: @ory_accent; color: #ffffff; border-radius: 999px; padding: 6px 14px; font-weight: 600; }" +
            ".ory-cmb-inprog { padding: 16px 20px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid rgba(239,68,68,0.4); }" +
            ".ory-cmb-inprog-h { color: #ef4444; font-size: 15px; font-weight: 700; }" +
            ".ory-cmb-teams { color: #5059C9; }" +
            ".ory-cmb-zoom { color: #2D8CFF; }" +
            ".ory-cmb-meetc { color: #00897B; }" +
            ".ory-cmb-titleentry { font-size: 18px; font-weight: 700; background: none; border: none; border-bottom: 2px solid @ory_border2; border-radius: 0; box-shadow: none; }" +
            // AI extras
            ".ory-aix-avbtn { padding: 0; min-width: 78px; min-height: 78px; border-radius: 999px; background: none; box-shadow: none; }" +
            ".ory-aix-pen { min-width: 26px; min-height: 26px; border-radius: 999px; background-color: @ory_accent; color: #ffffff; border: 2px solid @ory_bg; }" +
            ".ory-aix-ph-title { color: @ory_text; font-size: 16.8px; font-weight: 700; }" +
            ".ory-aix-ph-big { border-radius: 999px; background-color: @ory_card; }" +
            ".ory-aix-crop { border-radius: 999px; border: 3px solid @ory_accent; background-color: #0b1020; }" +
            ".ory-aix-galbtn { min-width: 30px; min-height: 30px; padding: 0; border-radius: 999px; border: 1px solid @ory_muted; background: none; box-shadow: none; }" +
            ".ory-aix-galitem { padding: 0; border-radius: 999px; border: 3px solid transparent; background: none; box-shadow: none; }" +
            ".ory-aix-galitem.on, .ory-aix-galitem:hover { border-color: @ory_accent; }" +
            ".ory-aix-thumb { border-radius: 999px; background-color: #ffffff; }" +
            ".ory-aix-wide { padding: 11px; border-radius: 12px; font-weight: 600; box-shadow: none; }" +
            ".ory-aix-wide.primary { background-color: @ory_accent; color: #ffffff; border: 0; }" +
            ".ory-aix-wide.plain { background: none; color: @ory_text; border: 1px solid @ory_muted; }" +
            ".ory-aix-wide.accent { background: none; color: @ory_accent; border: 1px solid @ory_accent; }" +
            ".ory-rec { border-color: #ef4444; color: #f87171; }" +
            ".ory-aix-lbl { color: @ory_text2; font-size: 12.8px; }" +
            ".ory-aix-box { padding: 14px 16px; border-radius: 12px; background-color: @ory_card2; border: 1px solid @ory_border; }" +
            ".ory-aix-oryid { color: @ory_text; font-family: monospace; font-size: 18.4px; font-weight: 800; letter-spacing: 0.7px; }" +
            ".ory-aix-mono { font-family: monospace; font-size: 12.8px; color: @ory_muted; }" +
            ".ory-aix-copy { padding: 9px 13px; border-radius: 8px; border: 0; background-color: @ory_ok_bg; color: @ory_ok; font-weight: 700; box-shadow: none; }" +
            ".ory-aix-inbox { padding: 8px 12px; border-radius: 10px; border: 1px solid @ory_border; background: none; color: @ory_cyan2; font-weight: 600; box-shadow: none; }" +
            ".ory-aix-public { padding: 10px 12px; border-radius: 10px; border: 1px solid @ory_border; background-color: @ory_card2; color: @ory_cyan2; font-weight: 600; box-shadow: none; }" +
            ".ory-aix-pill { padding: 4px 12px; border-radius: 20px; border: 1px solid @ory_border; background-color: @ory_card2; color: @ory_muted; font-size: 12px; font-weight: 700; }" +
            ".ory-aix-pill.ok { color: #4ade80; border-color: #14532d; }" +
            ".ory-aix-pill.bad { color: #f87171; border-color: #7f1d1d; }" +
            ".ory-aix-pill.warn { color: #facc15; border-color: #6b5010; }" +
            ".ory-aix-keystate { color: @ory_ok; font-weight: 600; font-size: 12.8px; }" +
            ".ory-aix-help { padding: 12px 14px; border-radius: 10px; border: 1px solid @ory_border; background-color: @ory_bg_b; color: @ory_text2; font-size: 13px; }" +
            ".ory-aix-clone { margin-top: 14px; padding: 12px 14px; border-radius: 11px; border: 2px dashed @ory_border; }" +
            ".ory-aix-clonehead { padding: 0; font-weight: 400; }" +
            ".ory-aix-clonecircle { min-width: 38px; min-height: 38px; border-radius: 999px; border: 2px dashed @ory_accent; color: @ory_cyan; }" +
            ".ory-aix-clonebody { margin-top: 14px; padding-top: 14px; border-top: 1px solid @ory_border2; }" +
            ".ory-aix-ghost { padding: 8px 12px; border-radius: 10px; border: 1px solid @ory_border; background: none; color: @ory_muted; font-weight: 400; box-shadow: none; }" +
            ".ory-aix-create { padding: 9px 16px; border-radius: 10px; border: 0; background-color: @ory_accent; color: #ffffff; box-shadow: none; }" +
            ".ory-aix-try { border-radius: 16px; border: 1px solid @ory_border; background-color: @ory_bg_b; }" +
            ".ory-aix-tryhead { padding: 10px 14px; background-color: @ory_card_a; border-bottom: 1px solid @ory_border; }" +
            ".ory-aix-tryav { border-radius: 999px; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); }" +
            ".ory-aix-tryletter { color: #ffffff; font-weight: 700; font-size: 15px; }" +
            ".ory-aix-live { color: @ory_ok; font-size: 10.5px; }" +
            ".ory-aix-trybar { padding: 9px 10px 4px 10px; background-color: @ory_card_a; border-top: 1px solid @ory_border; }" +
            ".ory-aix-tryin { border-radius: 18px; padding: 4px 12px; background-color: @ory_card; }" +
            ".ory-aix-round { min-width: 34px; min-height: 34px; padding: 0; border-radius: 999px; border: 1px solid @ory_border; background-color: @ory_card; color: @ory_muted; box-shadow: none; }" +
            ".ory-aix-round.ory-rec { background-color: @ory_danger_bg; color: #ffffff; border-color: #ef4444; }" +
            ".ory-aix-send { min-width: 36px; min-height: 36px; padding: 0; border-radius: 999px; border: 0; background-color: @ory_accent; color: #ffffff; box-shadow: none; }" +
            ".ory-aix-tryfoot { padding: 2px 10px 8px 10px; background-color: @ory_card_a; color: @ory_muted3; font-size: 10px; }" +
            ".ory-aix-tryempty { margin: 12px 4px; padding: 24px 14px; border-radius: 14px; border: 1px solid @ory_border3; background-color: @ory_chip_on_bg; }" +
            ".ory-aix-tryemoji { font-size: 28px; }" +
            ".ory-aix-tryarrow { color: @ory_accent; font-size: 22px; }" +
            ".ory-aix-trynote { margin: 8px 0; padding: 3px 12px; border-radius: 8px; background-color: @ory_card; color: @ory_muted; font-size: 10.5px; }" +
            ".ory-aix-in { padding: 7px 11px; border-radius: 10px 10px 10px 2px; background-color: @ory_bubble_in; color: @ory_text2; font-size: 13px; }" +
            ".ory-aix-out { padding: 7px 11px; border-radius: 10px 10px 2px 10px; background-color: @ory_bubble_out; color: @ory_text2; font-size: 13px; }" +
            ".ory-aix-bar { border-radius: 2px; background-color: @ory_muted; }" +
            ".ory-aix-tab { padding: 14px 8px; border-radius: 12px 0 0 12px; border: 0; color: #ffffff; font-weight: 700; font-size: 12.5px; background-image: linear-gradient(135deg, @ory_accent, @ory_cyan2); box-shadow: -2px 0 16px rgba(0, 0, 0, 0.3); }" +
            ".ory-aix-drawer { padding: 12px; background-color: @ory_bg; box-shadow: -10px 0 30px rgba(0, 0, 0, 0.35); }" +
            // code
            ".ory-side-item.on { background-color: @ory_card; color: @ory_text; }" +
            ".ory-code-top { min-height: 52px; padding: 8px 14px; }" +
            ".ory-code-title { font-weight: 600; font-size: 15px; color: @ory_text; }" +
            ".ory-code-server { font-family: monospace; font-size: 12px; font-weight: 500; color: @ory_muted; }" +
            ".ory-code-ib { min-width: 34px; min-height: 34px; padding: 0; border-radius: 9px; border: 1px solid @ory_border2; background-color: @ory_bg2; box-shadow: none; color: @ory_text2; }" +
            ".ory-code-ib:hover { border-color: @ory_accent; color: @ory_accent; }" +
            ".ory-code-msgs { padding: 14px 16px 20px 16px; }" +
            ".ory-code-composer { margin: 0 16px 14px 16px; padding: 12px 12px 10px 18px; border-radius: 24px; border: 1px solid @ory_border2; background-color: @ory_card; }" +
            ".ory-code-composer:focus-within { border-color: @ory_accent; }" +
            ".ory-code-input, .ory-code-input text { background: none; color: @ory_text; font-size: 15.5px; padding: 4px 0 8px 0; }" +
            ".ory-code-ph { color: @ory_muted2; font-size: 15.5px; padding-top: 4px; }" +
            ".ory-code-u { padding: 9px 14px; border-radius: 16px 16px 4px 16px; background-color: @ory_accent; color: #ffffff; font-size: 14.5px; }" +
            ".ory-code-who { font-weight: 600; font-size: 13px; color: @ory_text2; }" +
            ".ory-code-a { color: @ory_text; font-size: 14.5px; }" +
            ".ory-code-a link, .ory-code-h link { color: @ory_link; }" +
            ".ory-code-h { color: @ory_text_strong; font-size: 15px; }" +
            ".ory-code-sub { color: @ory_muted; font-size: 14px; }" +
            ".ory-code-recent-h { color: @ory_muted; font-size: 13px; margin-top: 8px; }" +
            ".ory-code-hint { color: @ory_muted; font-size: 11.5px; padding: 6px 12px; }" +
            ".ory-code-warn { color: @ory_warn; }" +
            ".ory-code-ok { color: @ory_ok; font-size: 12px; }" +
            ".ory-code-bad { color: @ory_danger; font-size: 12px; }" +
            ".ory-code-cost { color: @ory_muted; font-size: 11.5px; }" +
            ".ory-code-stop { padding: 8px 10px; border-radius: 10px; border: 1px solid @ory_border2; color: @ory_warn; font-size: 13px; }" +
            ".ory-code-start { padding: 8px 0 12px 0; }" +
            ".ory-code-brand { font-size: 26px; font-weight: 700; color: @ory_text; }" +
            ".ory-code-card { min-width: 132px; padding: 12px 12px 11px 12px; border-radius: 11px; border: 1px solid @ory_border2; background-color: @ory_bg2; box-shadow: none; color: @ory_text; }" +
            ".ory-code-card:hover { border-color: @ory_accent; }" +
            ".ory-code-card-t { font-size: 13px; font-weight: 400; }" +
            ".ory-code-recent { color: @ory_text; font-size: 14px; }" +
            ".ory-code-mono-dim { font-family: monospace; font-size: 12px; color: @ory_muted; }" +
            ".ory-code-note { color: @ory_muted; font-size: 13px; font-style: italic; }" +
            ".ory-code-act { border-radius: 10px; border: 1px solid @ory_border2; background-color: @ory_bg2; }" +
            ".ory-code-act-h { padding: 7px 10px; color: @ory_muted; }" +
            ".ory-code-act-t { color: @ory_text2; font-size: 13px; }" +
            ".ory-code-act-b { border-top: 1px solid @ory_border2; background-color: #0b1020; border-radius: 0 0 10px 10px; }" +
            ".ory-code-pill { padding: 1px 6px; border-radius: 6px; border: 1px solid @ory_border2; font-size: 11px; font-family: monospace; }" +
            ".ory-code-pill.ok { color: @ory_ok; }" +
            ".ory-code-pill.bad { color: @ory_danger; }" +
            ".ory-code-small { min-height: 22px; padding: 2px 8px; border-radius: 7px; font-size: 12px; border: 1px solid @ory_border2; background-color: @ory_bg; box-shadow: none; color: @ory_text2; }" +
            ".ory-code-small:hover { border-color: @ory_accent; color: @ory_text; }" +
            ".ory-code-block { border-radius: 10px; border: 1px solid @ory_border2; background-color: #0b1020; }" +
            ".ory-code-block-h { padding: 4px 8px 4px 12px; }" +
            ".ory-code-think { padding: 4px 0; }" +
            ".ory-code-confirm { padding: 12px 14px; border-radius: 12px; border: 1px solid @ory_warn; background-color: @ory_bg2; }" +
            ".ory-code-confirm-t { font-weight: 700; font-size: 13.5px; color: @ory_text; }" +
            ".ory-code-confirm-cmd { font-family: monospace; font-size: 12.5px; padding: 8px; border-radius: 8px; border: 1px solid @ory_border2; background-color: @ory_bg; color: @ory_text; }" +
            ".ory-code-btn { min-height: 30px; padding: 8px 16px; border-radius: 9px; font-size: 13px; font-weight: 600; color: #ffffff; background-color: @ory_accent; background-image: none; box-shadow: none; }" +
            ".ory-code-btn:disabled { opacity: 0.55; }" +
            ".ory-code-btn-ghost { min-height: 30px; padding: 8px 16px; border-radius: 9px; font-size: 13px; font-weight: 600; border: 1px solid @ory_border2; background-color: @ory_bg; box-shadow: none; color: @ory_text2; }" +
            ".ory-code-panel { border-left: 1px solid @ory_border2; background-color: @ory_bg2; }" +
            ".ory-code-drawer { box-shadow: -10px 0 30px rgba(0, 0, 0, 0.35); }" +
            ".ory-code-ph-bar { min-height: 40px; padding: 5px 8px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-code-ph-bar .ory-code-ib { min-width: 28px; min-height: 28px; }" +
            ".ory-code-sidetog { min-width: 34px; min-height: 34px; border-radius: 9px; border: 1px solid @ory_border2; background-color: @ory_bg2; color: @ory_text2; }" +
            ".ory-code-tab { min-height: 26px; padding: 5px 9px; border-radius: 8px; font-size: 12px; background: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-code-tab.on { background-color: rgba(127, 127, 127, 0.14); color: @ory_text; }" +
            ".ory-code-term { background-color: #0b1020; }" +
            ".ory-code-tout { padding: 10px 12px; }" +
            ".ory-code-tin { padding: 8px 12px; border-top: 1px solid rgba(255, 255, 255, 0.08); }" +
            ".ory-code-term-in, .ory-code-term-in text { background: none; border: 0; box-shadow: none; outline: none; min-height: 0; padding: 0; color: #dbe4f5; font-family: monospace; font-size: 13px; }" +
            ".ory-code-term-text { font-family: monospace; font-size: 12.5px; color: #dbe4f5; padding: 8px 12px; }" +
            ".ory-code-tout .ory-code-term-text { padding: 0; }" +
            ".ory-code-term-cmd { font-family: monospace; font-size: 12.5px; color: #9bb3ff; }" +
            ".ory-code-term-err { font-family: monospace; font-size: 12.5px; color: #ff9b9b; }" +
            ".ory-code-term-dim { font-family: monospace; font-size: 12.5px; color: #7d8bb0; }" +
            ".ory-code-term-btn { min-height: 22px; padding: 2px 9px; border-radius: 6px; font-size: 12px; border: 1px solid #7d8bb0; background: none; box-shadow: none; color: #dbe4f5; }" +
            ".ory-code-urlbar { padding: 8px 10px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-code-etb { padding: 6px 8px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-code-editor, .ory-code-editor text { font-family: monospace; font-size: 13px; background-color: @ory_bg; color: @ory_text; }" +
            ".ory-code-tree-row { min-height: 28px; padding: 5px 8px; border-radius: 7px; }" +
            ".ory-code-tree-t { color: @ory_text; font-size: 13px; }" +
            ".ory-code-tree-s { color: @ory_muted; font-size: 11px; }" +
            ".ory-code-ask { padding: 7px 8px; border-top: 1px solid @ory_border2; }" +
            ".ory-code-topic { min-width: 38px; min-height: 38px; padding: 0; border-radius: 19px; border: 0; background: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-code-topic:hover { background-color: @ory_card_b; color: @ory_text_strong; }" +
            ".ory-code-pb { min-height: 28px; padding: 0 13px; border-radius: 14px; }" +
            ".ory-code-web { background-color: #ffffff; }" +
            ".ory-code-web-err { color: #5f6368; font-size: 13px; margin: 16px; }" +
            ".ory-code-ask button { min-height: 0; padding: 4px 11px; border-radius: 999px; border: 1px solid @ory_border2; background-color: @ory_bg2; box-shadow: none; color: @ory_text2; font-size: 12px; }" +
            ".ory-kit-nav { padding: 14px 8px; border-right: 1px solid @ory_border2; min-width: 190px; }" +
            ".ory-kit-nav-item { padding: 8px 12px; border-radius: 9px; color: @ory_text2; }" +
            ".ory-kit-nav-item.on { background-color: @ory_card; color: @ory_accent; }" +
            ".ory-kit-nav-t { font-size: 13.5px; }" +
            ".ory-kit-page { padding: 16px 20px; }" +
            ".ory-kit-title { font-size: 22px; font-weight: 800; color: @ory_text; }" +
            ".ory-kit-kpi { padding: 12px 14px; border-radius: 14px; border: 1px solid @ory_border2; background-color: @ory_card_a; }" +
            ".ory-kit-kpi-v { font-size: 22px; font-weight: 800; color: @ory_text_strong; margin-top: 4px; }" +
            ".ory-kit-kpi-l { font-size: 12px; color: @ory_muted; }" +
            ".ory-kit-box { border-radius: 14px; border: 1px solid @ory_border2; background-color: @ory_card_a; }" +
            ".ory-kit-ai { margin: 14px 20px 0 20px; padding: 10px 18px; }" +
            ".ory-kit-ai-t { color: @ory_text; font-size: 14px; font-weight: 700; }" +
            ".ory-kit-ai-s { color: @ory_muted; font-size: 12px; }" +
            ".ory-kit-ai-err { color: #ef4444; }" +
            ".ory-kit-kpi-s { color: @ory_muted2; font-size: 11.5px; }" +
            ".ory-kit-banner { color: @ory_text2; font-size: 14px; }" +
            ".ory-kit-sub { color: @ory_muted; font-size: 12.5px; }" +
            ".ory-kit-badge { background: @ory_accent; color: #fff; font-size: 11px; font-weight: 700; border-radius: 9px; padding: 0 7px; }" +
            ".ory-kit-w-title { color: @ory_text; font-size: 13px; font-weight: 600; margin-bottom: 4px; }" +
            ".ory-kit-w-total { color: @ory_text_strong; font-size: 17px; font-weight: 700; }" +
            ".ory-kit-w-big { color: @ory_text_strong; font-size: 32px; font-weight: 700; }" +
            ".ory-kit-stars { color: #f59e0b; font-size: 14px; }" +
            ".ory-kit-bar { background: @ory_accent; border-radius: 3px 3px 0 0; }" +
            ".ory-kit-bar-0 { background: @ory_border2; border-radius: 3px 3px 0 0; }" +
            ".ory-kit-starbar block.filled { background: #f59e0b; }" +
            ".ory-kit-day-btn { background: @ory_card; }" +
            ".ory-kit-tbar { background: @ory_accent; border-radius: 6px; padding: 2px 8px; min-height: 0; margin: 2px; }" +
            ".ory-kit-mcell { background: @ory_card; border: 1px solid @ory_border2; border-radius: 8px; padding: 4px 6px; }" +
            ".ory-kit-note { color: @ory_muted; font-size: 12.5px; margin: 8px 20px 0 20px; }" +
            ".ory-kit-head { font-size: 12px; font-weight: 700; color: @ory_muted; letter-spacing: 0.5px; padding: 10px 14px 6px 14px; }" +
            ".ory-kit-line { font-size: 13.5px; color: @ory_text; padding: 9px 14px; border-top: 1px solid @ory_border2; }" +
            ".ory-kit-empty { color: @ory_muted; padding: 10px 14px 12px 14px; }" +
            ".ory-kit-thead { padding: 8px 14px; }" +
            ".ory-kit-th { font-size: 11.5px; font-weight: 700; color: @ory_muted; }" +
            ".ory-kit-row { padding: 9px 14px; border-top: 1px solid @ory_border2; border-radius: 0; font-weight: 400; }" +
            ".ory-kit-cell { font-size: 13px; color: @ory_text; }" +
            ".ory-kit-cell-link { font-size: 13px; color: @ory_link; }" +
            ".ory-kit-pill { padding: 2px 9px; border-radius: 999px; background-color: @ory_card; }" +
            ".ory-kit-lane-h { font-size: 13px; color: @ory_text; margin: 0 0 2px 4px; }" +
            ".ory-kit-card { padding: 10px 12px; border-radius: 12px; border: 1px solid @ory_border2; background-color: @ory_card_a; font-weight: 400; }" +
            ".ory-kit-card-t { font-size: 14px; font-weight: 600; color: @ory_text; }" +
            ".ory-kit-card-s { font-size: 12.5px; color: @ory_muted; }" +
            ".ory-kit-day { font-size: 15px; font-weight: 600; color: @ory_text; margin-left: 6px; }" +
            ".ory-kit-cal { padding: 12px; }" +
            ".ory-kit-slot { border-top: 1px solid @ory_border2; }" +
            ".ory-kit-slot-t { font-size: 11.5px; color: @ory_muted; }" +
            ".ory-kit-ev { padding: 4px 10px; border-radius: 8px; background-color: @ory_accent; }" +
            ".ory-kit-ev-t { font-size: 12.5px; color: #ffffff; }" +
            // preview cards
            ".ory-pv-card { padding: 14px 16px; border-radius: 14px; border: 1px solid @ory_border2; background-color: @ory_card_a; }" +
            ".ory-pv-title { color: @ory_text; font-size: 15.5px; font-weight: 600; }" +
            ".ory-pv-sub { color: @ory_muted; font-size: 12.5px; margin-bottom: 4px; }" +
            ".ory-pv-head { color: @ory_muted; font-size: 12px; font-weight: 700; letter-spacing: 0.5px; margin-top: 8px; }" +
            ".ory-pv-stats { color: @ory_muted; font-size: 12.5px; margin: 2px 0 6px 0; }" +
            ".ory-pv-empty { color: @ory_muted; font-size: 13px; margin: 4px 0; }" +
            ".ory-pv-item { padding: 8px 4px; border-top: 1px solid @ory_border2; border-radius: 0; }" +
            ".ory-pv-ava { min-width: 32px; min-height: 32px; border-radius: 999px; background-color: @ory_card; color: @ory_accent; font-size: 12px; font-weight: 700; }" +
            ".ory-pv-item-t { color: @ory_text; font-size: 14px; font-weight: 600; }" +
            ".ory-pv-item { font-weight: 400; }" +
            ".ory-pv-item-s { color: @ory_muted; font-size: 12.5px; font-weight: 400; }" +
            ".ory-pv-fld { padding: 7px 0; border-top: 1px solid @ory_border2; }" +
            ".ory-pv-fld-l { color: @ory_muted; font-size: 13px; }" +
            ".ory-pv-fld-v { color: @ory_text; font-size: 13px; font-weight: 500; }" +
            ".ory-pv-form { margin-top: 4px; }" +
            ".ory-pv-in, .ory-pv-in text { background-color: @ory_field_bg; color: @ory_text; border-radius: 8px; padding: 6px; }" +
            ".ory-pv-acts { margin-top: 8px; padding-top: 10px; border-top: 1px solid @ory_border2; }" +
            // conversation stats, actions and code projects
            ".ory-cm-stats { color: @ory_muted; font-size: 12.5px; padding: 8px 14px 2px 14px; }" +
            ".ory-cm-empty { color: @ory_muted; font-size: 13px; padding: 10px 14px 12px 14px; }" +
            ".ory-cm-act { min-height: 30px; padding: 0 13px; border-radius: 999px; font-size: 13px; border: 1px solid @ory_border; background: none; box-shadow: none; color: @ory_text; }" +
            ".ory-cm-act:hover { border-color: @ory_accent; }" +
            ".ory-cm-act-p { min-height: 30px; padding: 0 13px; border-radius: 999px; font-size: 13px; border: 1px solid @ory_accent; background-color: @ory_accent; box-shadow: none; color: #ffffff; }" +
            ".ory-code-projects { padding: 10px 8px; border-right: 1px solid @ory_border2; background-color: @ory_bg2; }" +
            ".ory-code-proj-h { padding-left: 6px; font-size: 12.5px; font-weight: 700; color: @ory_muted; }" +
            ".ory-code-proj-on { background-color: @ory_card; }" +
            ".ory-code-stopbtn { min-width: 30px; min-height: 30px; padding: 0; border-radius: 8px; color: #ffffff; background-color: @ory_danger; box-shadow: none; }" +
            ".ory-code-changes { padding: 10px; }" +
            ".ory-code-palette { background: none; }" +
            ".ory-code-askbtn { min-height: 26px; padding: 0 10px; border-radius: 999px; font-size: 12px; border: 1px solid @ory_border; background: none; box-shadow: none; color: @ory_text2; }" +
            ".ory-code-askbtn:hover { border-color: @ory_accent; color: @ory_text; }" +
            // connect, meet and bill: tables, alerts, tabs
            ".ory-cmb-mono { font-family: monospace; font-size: 12.5px; color: @ory_accent_soft; }" +
            ".ory-cmb-th { color: @ory_muted; font-size: 11.5px; font-weight: 700; }" +
            ".ory-cmb-thead { padding: 8px 0; }" +
            ".ory-cmb-callrow { padding: 10px 12px; border-radius: 10px; border: 1px solid @ory_border2; }" +
            ".ory-cmb-bubble-ai { padding: 7px 11px; border-radius: 10px 10px 2px 10px; background-color: @ory_chip_on_bg; }" +
            ".ory-cmb-bubble-in { padding: 7px 11px; border-radius: 10px 10px 10px 2px; background-color: @ory_card; }" +
            ".ory-cmb-alert { padding: 10px 14px; border-radius: 10px; background-color: @ory_card; border: 1px solid @ory_border2; }" +
            ".ory-cmb-alert.bad { background-color: @ory_danger_bg; border-color: @ory_danger; }" +
            ".ory-cmb-warnbox { padding: 10px 12px; border-radius: 10px; border: 1px solid alpha(#d97706, 0.35); background-color: alpha(#f59e0b, 0.10); }" +
            ".ory-cmb-tab { background: none; box-shadow: none; border-radius: 0; padding: 8px 12px; color: @ory_muted; font-weight: 600; border-bottom: 2px solid transparent; }" +
            ".ory-cmb-tab.on { color: @ory_text_strong; border-bottom-color: @ory_accent; }" +
            ".ory-cmb-kpinum { color: @ory_text_strong; font-size: 26px; font-weight: 700; }" +
            ".ory-cmb-tpl { padding: 14px 16px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; }" +
            ".ory-cmb-tpl:hover { border-color: @ory_accent; }" +
            ".ory-cmb-numcard { padding: 6px 10px; border-radius: 12px; border: 1px solid @ory_border2; }" +
            ".ory-cmb-numcard.on { border-color: @ory_accent; }" +
            ".ory-cmb-setrow { padding: 18px 0; border-bottom: 1px solid @ory_border2; }" +
            ".ory-cmb-pill.warn { color: @ory_warn; }" +
            ".ory-cmb-pill.bad { background-color: @ory_danger_bg; color: @ory_danger; }" +
            ".ory-cmb-preview { border-radius: 12px; border: 1px solid @ory_border2; }" +
            ".ory-cmb-site-bar { color: #1f2937; font-weight: 700; padding: 16px 20px; }" +
            ".ory-cmb-vnc { background-color: #0b1026; border-radius: 10px; }" +
            // act rail and overview cards
            ".ory-act-railbox { border-right: 1px solid @ory_border2; }" +
            ".ory-act-rail { padding: 14px 8px; }" +
            ".ory-act-item { min-width: 44px; min-height: 44px; padding: 0; border-radius: 10px; background: none; box-shadow: none; color: @ory_muted; }" +
            ".ory-act-item:hover { background-color: @ory_card; }" +
            ".ory-act-item.active { background-color: @ory_card; color: @ory_link; }" +
            ".ory-act-badge { font-size: 10px; padding: 0 4px; min-width: 8px; min-height: 16px; border-radius: 8px; }" +
            ".ory-cm-intro { color: @ory_text; font-size: 15px; }" +
            ".ory-cm-kpi { min-width: 122px; padding: 12px 14px; border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border2; box-shadow: none; font-weight: 400; color: @ory_text; }" +
            ".ory-cm-kpi:hover { border-color: @ory_accent; }" +
            ".ory-cm-kpi-v { color: @ory_text_strong; font-size: 22px; font-weight: 700; }" +
            ".ory-cm-kpi-l { color: @ory_muted; font-size: 12px; }" +
            ".ory-cm-kpi-n { color: @ory_danger; font-size: 11.5px; }" +
            ".ory-cm-kpi-n.up { color: @ory_ok; }" +
            ".ory-cm-card { border-radius: 14px; background-color: @ory_card_a; border: 1px solid @ory_border2; }" +
            ".ory-cm-card-h { padding: 10px 14px; border-bottom: 1px solid @ory_border2; }" +
            ".ory-cm-card-t { color: @ory_muted; font-size: 12.5px; font-weight: 700; letter-spacing: 0.6px; }" +
            ".ory-cm-link { color: @ory_accent; font-size: 12.5px; font-weight: 600; padding: 0; min-height: 0; background: none; box-shadow: none; }" +
            ".ory-cm-row { padding: 10px 14px; }" +
            ".ory-cm-row.line { border-top: 1px solid @ory_border2; }" +
            ".ory-cm-date { min-width: 46px; padding: 5px 0; border-radius: 10px; background-color: @ory_card_d; }" +
            ".ory-cm-date-w { color: @ory_accent; font-size: 10px; font-weight: 700; }" +
            ".ory-cm-date-d { color: @ory_text_strong; font-size: 17px; font-weight: 700; }" +
            ".ory-cm-title { color: @ory_text; font-size: 14px; font-weight: 600; padding: 0; min-height: 0; background: none; box-shadow: none; }" +
            ".ory-cm-title:hover { color: @ory_accent; }" +
            ".ory-cm-title.done { color: @ory_muted; }" +
            ".ory-cm-sub { color: @ory_muted; font-size: 12.5px; }" +
            ".ory-cm-sub.bad { color: @ory_danger; }" +
            ".ory-cm-pill { font-size: 11px; font-weight: 700; padding: 2px 9px; border-radius: 999px; background-color: @ory_card_d; color: @ory_accent; }" +
            ".ory-cm-pill.ok { background-color: @ory_ok_bg; color: @ory_ok; }" +
            ".ory-cm-pill.bad { background-color: @ory_danger_bg; color: @ory_danger; }" +
            ".ory-cm-pill.warn { color: @ory_warn; }" +
            ".ory-cm-chk { min-width: 20px; min-height: 20px; padding: 0; border-radius: 999px; border: 2px solid @ory_border3; background: none; box-shadow: none; color: transparent; }" +
            ".ory-cm-chk:hover { border-color: @ory_ok; color: @ory_ok; }" +
            ".ory-cm-chk.done { background-color: @ory_ok; border-color: @ory_ok; color: #ffffff; }" +
            ".ory-cm-ava { min-width: 36px; min-height: 36px; border-radius: 999px; color: #ffffff; font-weight: 700; font-size: 13px; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); }" +
            ".ory-cm-round { min-width: 32px; min-height: 32px; padding: 0; border-radius: 999px; border: 1px solid @ory_border2; background-color: @ory_card; color: @ory_muted; box-shadow: none; }" +
            ".ory-cm-round:hover { color: @ory_accent; border-color: @ory_accent; }" +
            ".ory-cm-au { padding: 5px 10px; min-height: 0; border-radius: 999px; border: 1px solid @ory_border2; background: none; color: @ory_text; font-size: 12px; font-weight: 400; box-shadow: none; }" +
            ".ory-cm-au:hover { border-color: @ory_accent; color: @ory_accent; }" +
            ".ory-cm-au.x { color: @ory_danger; }" +
            ".ory-cm-meter trough { min-height: 8px; border-radius: 999px; background-color: @ory_border2; }" +
            ".ory-cm-meter block.filled { border-radius: 999px; background-image: linear-gradient(90deg, #5b6ef5, #7b3fdb); }" +
            ".ory-cm-big { color: @ory_text_strong; font-size: 28px; font-weight: 700; }" +
            ".ory-cm-muted { color: @ory_muted; font-size: 13px; }" +
            ".ory-cm-choice { padding: 7px 14px; border-radius: 999px; background-color: @ory_card; border: 1px solid @ory_border2; color: @ory_text; font-weight: 400; font-size: 13.5px; box-shadow: none; }" +
            ".ory-cm-choice:hover { border-color: @ory_accent; }" +
            ".ory-choice { padding: 7px 14px; border-radius: 999px; background: none; border: 1px solid alpha(@ory_accent, 0.45); color: @ory_accent; font-weight: 600; font-size: 13.5px; box-shadow: none; min-height: 0; }" +
            ".ory-choice:hover { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; border-color: transparent; }" +
            $".ory-grad-button {{ min-height: 46px; border-radius: 14px; color: #ffffff; font-weight: 600; font-size: 15px; background-image: linear-gradient(135deg, {g0}, {g1}); box-shadow: none; }}" +
            "window.ory-qb { background: none; border: none; }" +
            ".ory-qb-panel { background-color: @ory_bg; border: 1px solid @ory_border; border-radius: 18px; }" +
            ".ory-qb-pillcard { background-color: @ory_bg; border: 1px solid @ory_border; border-radius: 999px; }" +
            ".ory-qb-panel { border-radius: 26px; }" +
            ".ory-qb-x { min-width: 26px; min-height: 26px; padding: 0; border-radius: 999px; background: none; box-shadow: none; opacity: 0.45; }" +
            ".ory-qb-x:hover { opacity: 1; background-color: @ory_bg2; }" +
            ".ory-qb-x-ic { color: @ory_text2; }" +
            ".ory-qb-bar.drag { outline: 2px dashed #5b6ef5; outline-offset: -6px; }" +
            ".ory-qb-row { padding: 6px 8px 6px 10px; min-height: 38px; }" +
            ".ory-qb-in, .ory-qb-in text { background: none; color: @ory_text; font-size: 15px; }" +
            ".ory-qb-ph { color: @ory_text2; font-size: 15px; }" +
            ".ory-qb-ib { min-width: 36px; min-height: 36px; padding: 0; border-radius: 999px; background: none; color: @ory_text2; box-shadow: none; }" +
            ".ory-qb-ib:hover { background-color: @ory_bg2; color: @ory_text; }" +
            ".ory-qb-send { min-width: 36px; min-height: 36px; padding: 0; border-radius: 999px; color: #ffffff; background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); box-shadow: none; }" +
            "" +
            ".ory-qb-me { background-color: @ory_card; color: @ory_text; border-radius: 16px 16px 4px 16px; padding: 8px 12px; font-size: 14px; }" +
            ".ory-qb-chip { background-color: @ory_bg2; border-radius: 12px; padding: 6px 8px 6px 6px; }" +
            ".ory-qb-chip-name { font-size: 13px; color: @ory_text; }" +
            ".ory-qb-chip-x { min-width: 22px; min-height: 22px; padding: 0; border-radius: 999px; background: none; color: @ory_text2; box-shadow: none; }" +
            ".ory-qb-ic { border-radius: 8px; font-size: 10px; font-weight: 700; color: #ffffff; }" +
            ".ory-qb-pill { background-image: linear-gradient(135deg, #5b6ef5, #7b3fdb); color: #ffffff; border-radius: 16px; padding: 7px 14px; font-weight: 600; font-size: 13px; box-shadow: none; min-height: 0; }" +
            ".ory-qb-sug { border: 1px solid @ory_border2; background-color: @ory_bg2; color: @ory_text; border-radius: 999px; padding: 9px 16px; font-size: 13.5px; font-weight: 400; box-shadow: none; min-height: 0; }" +
            ".ory-qb-sug:hover { border-color: #5b6ef5; }" +
            ".ory-qb-open { color: #5b6ef5; font-weight: 600; font-size: 13px; padding: 6px 10px; border-radius: 10px; background: none; box-shadow: none; min-height: 0; }" +
            ".ory-qb-open:hover { background-color: @ory_bg2; }" +
            "" +
            ".ory-qb-dot { min-width: 7px; min-height: 7px; border-radius: 999px; background-color: @ory_text2; animation: ory-qb-blink 1.2s infinite; }" +
            ".ory-qb-dot.d2 { animation-delay: 0.2s; }" +
            ".ory-qb-dot.d3 { animation-delay: 0.4s; }" +
            "@keyframes ory-qb-blink { 0% { opacity: 0.25; } 40% { opacity: 1; } 80% { opacity: 0.25; } 100% { opacity: 0.25; } }" +
            "" +
            ".ory-qb-glow { min-width: 160px; min-height: 160px; border-radius: 999px; filter: blur(10px);\r\n" +
            "  background-image: radial-gradient(circle at 35% 30%, rgba(123,63,219,0.75), rgba(91,110,245,0.55) 45%, rgba(91,110,245,0) 70%); animation: ory-qb-breathe 3.6s ease-in-out infinite; }" +
            ".ory-qb-glow.speaking { animation: ory-qb-talk 0.7s ease-in-out infinite; }" +
            "@keyframes ory-qb-breathe { 0% { transform: scale(0.94); opacity: 0.75; } 50% { transform: scale(1.06); opacity: 1; } 100% { transform: scale(0.94); opacity: 0.75; } }" +
            "@keyframes ory-qb-talk { 0% { transform: scale(1); } 50% { transform: scale(1.3); } 100% { transform: scale(1); } }" +
            ".ory-qb-ring { min-width: 132px; min-height: 132px; border-radius: 999px; background-image: conic-gradient(from 0deg, #5b6ef5, #7b3fdb, #b25cf0, #5b6ef5); animation: ory-spin 7s linear infinite; }" +
            ".ory-qb-photo { border-radius: 999px; border: 3px solid @ory_bg; background-color: @ory_bg; }" +
            ".ory-qb-vname { font-weight: 600; font-size: 14px; color: @ory_text; }" +
            ".ory-qb-vstate { color: @ory_text2; font-size: 12.5px; min-height: 18px; }" +
            ".ory-qb-vtitle { font-size: 22px; font-weight: 600; color: @ory_text; }" +
            ".ory-qb-vb { font-size: 15px; color: @ory_text; }" +
            ".ory-qb-warn { margin: 0 16px 8px 16px; padding: 10px 12px; border-radius: 12px; background-color: rgba(245,158,11,0.14); }" +
            ".ory-qb-warn-text { color: @ory_text; font-size: 13px; }" +
            ".ory-qb-switch { color: #5b6ef5; font-weight: 600; background: none; box-shadow: none; padding: 0 4px; min-height: 0; }" +
            ".ory-qb-vpill { background-color: @ory_bg2; border-radius: 999px; padding: 6px; }" +
            ".ory-qb-caret { min-width: 22px; min-height: 36px; padding: 0; border-radius: 10px; background: none; color: @ory_text2; box-shadow: none; }" +
            ".ory-qb-ib.off { background-color: #ef4444; color: #ffffff; }" +
            ".ory-qb-end { min-width: 36px; min-height: 36px; padding: 0; border-radius: 999px; background-color: #ef4444; color: #ffffff; box-shadow: none; }" +
            ".ory-qb-end:hover { background-color: #dc2626; }" +
            ".ory-ds-title { font-size: 15px; font-weight: 600; color: @ory_text; margin-top: 10px; }" +
            ".ory-ds-hint { font-size: 13px; color: @ory_text2; }" +
            ".ory-ds-warn { font-size: 13px; color: #f59e0b; }" +
            ".ory-ds-busy { background-color: rgba(245,158,11,0.14); border-radius: 10px; padding: 10px 12px; font-size: 13px; color: @ory_text; }" +
            ".ory-ds-key { min-width: 170px; font-weight: 600; }" +
            ".ory-set-plan { border: 1px solid @ory_accent; border-radius: 999px; padding: 1px 10px 2px 10px; margin-top: 4px; color: @ory_link; background-color: @ory_chip_on_bg; font-size: 12px; font-weight: 600; }" +
            // welcome modal
            ".ory-wc-dim { background-color: rgba(8,10,24,0.55); }" +
            $".ory-wc-card {{ border-radius: 24px; background-color: {e}; box-shadow: 0 24px 60px rgba(0,0,0,0.35); }}" +
            $".ory-wc-band {{ background-image: linear-gradient(135deg, #2F6BFF, #7B3BF5); }}" +
            $".ory-wc-photo {{ border: 4px solid {e}; background-color: {e}; }}" +
            ".ory-wc-x { min-width: 34px; min-height: 34px; padding: 0; border-radius: 999px; background-color: rgba(255,255,255,0.22); color: #ffffff; font-size: 15px; box-shadow: none; }" +
            ".ory-wc-x:hover { background-color: rgba(255,255,255,0.34); }" +
            ".ory-wc-brand { font-size: 13px; font-weight: 800; letter-spacing: 3px; color: #7B3BF5; }" +
            $".ory-wc-title {{ font-size: 22px; font-weight: 700; margin: 6px 0 10px 0; color: {f}; }}" +
            $".ory-wc-body {{ font-size: 15px; margin-bottom: 22px; color: {g}; }}" +
            ".ory-wc-go { border-radius: 14px; padding: 13px 16px; font-size: 15px; font-weight: 600; color: #ffffff; box-shadow: none;\r\n" +
            "  background-image: linear-gradient(135deg, #2F6BFF, #7B3BF5); }" +
            ".ory-wc-go:hover { background-image: linear-gradient(135deg, shade(#2F6BFF, 1.08), shade(#7B3BF5, 1.08)); }" +
            ".ory-offline-icon { color: @ory_muted; margin-bottom: 6px; }" +
            ".ory-offline-title { font-size: 22px; font-weight: 700; color: @ory_text; }" +
            ".ory-offline-body { font-size: 15px; color: @ory_text2; }" +
            ".ory-offline-retry { border-radius: 12px; padding: 10px 22px; font-size: 14px; }" +
            ".ory-intro-offline { color: #e06c6c; font-size: 12.5px; margin-top: 6px; }" +
            // disabled popover items
            ".ory-cm-pop-item:disabled, .ory-cm-pop-item:disabled label { color: @ory_muted3; }");

            // The final text holds all @define-color lines followed by the rule block. Most rules
            // are joined with no separator, which is valid because CSS needs no line breaks
            // between rules. The few embedded "\r\n" sequences only break lines and do not change
            // meaning.
            var css = sb.ToString();
            // GTK styling is attached per display, so the provider is installed on the default
            // display, and every window on it picks up the rules. The null-forgiving operator only
            // silences the compiler. This line expects GTK to be initialized with an open display,
            // which holds once the libadwaita StyleManager in Apply is available.
            var display = Display.GetDefault()!;
            // On the first Load there is nothing to remove. On every later Load, the previous
            // provider is detached first. Without this step, the old mode's @define-color values
            // and rules would stay on the display at the same priority next to the new ones, and
            // which ones win could depend on the order in which the providers were added.
            if (_provider is not null)
                StyleContext.RemoveProviderForDisplay(display, _provider);
            // A fresh provider is created for each rebuild instead of reloading the old one. The
            // old instance has just been removed from the display, and the new one is stored so
            // the next Load can remove it in turn.
            _provider = CssProvider.New();
            // The whole stylesheet is parsed in one call, so the color definitions and the rules
            // that use them share one provider. The text is parsed before the provider is added to
            // the display below.
            _provider.LoadFromString(css);
            // Priority 800 is GTK's user priority, above the application priority of 600 and the
            // theme priority of 200. This lets these rules, and the redefined accent_bg_color and
            // accent_color, take precedence over libadwaita's own stylesheet for the same
            // selectors. Providers added later at a higher priority would still override it.
            StyleContext.AddProviderForDisplay(display, _provider, 800);
        }
}
