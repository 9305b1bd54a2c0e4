namespace Telronex.Core.Newsletters;

/// <summary>Kind of a block read back from a newsletter's HTML. The preview (desktop) and the parser
/// name a few kinds differently; those names are aliases of one value.</summary>
public enum NlKind
{
    Logo,
    Brand,
    Small,
    Image,
    Title,
    Heading,
    Text,
    Button,
    Product,
    Quote,
    Divider,
    FooterBrand,
    FooterText,
    FooterLink,

    Eyebrow = Small,
    Paragraph = Text,
    FootBrand = FooterBrand,
    FootText = FooterText,
    FootLink = FooterLink,
}

/// <summary>One block: its text (product name, button label...), link, image and, for products and
/// quotes, the extra fields.</summary>
public sealed record NlBlock(
    NlKind Kind,
    string? Text,
    string? Url,
    string? Image,
    string? Price,
    string? Desc,
    string? Author,
    string? Label);

/// <summary>A parsed newsletter: its accent colour and its blocks in order.</summary>
public sealed record NlPreview(string Accent, List<NlBlock> Blocks);
