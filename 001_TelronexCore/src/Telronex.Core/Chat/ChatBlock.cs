namespace Telronex.Core.Chat;

public abstract record ChatBlock;
/// <summary>
/// Each inner list holds the spans of one source line, so line breaks are preserved.
/// </summary>
public sealed record ChatParagraph(IReadOnlyList<IReadOnlyList<ChatSpan>> Lines) : ChatBlock;
public sealed record ChatList(bool Ordered, IReadOnlyList<IReadOnlyList<ChatSpan>> Items) : ChatBlock;
public sealed record ChatHeading(IReadOnlyList<ChatSpan> Spans) : ChatBlock;
/// <summary>Bloque cercado (```lenguaje). Prose=true cuando el lenguaje marca texto normal en cuadro
/// (email, copy…) en lugar de código.</summary>
public sealed record ChatCode(string Code, bool Prose) : ChatBlock;
