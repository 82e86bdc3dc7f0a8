using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.License;

public sealed record LegalDocument(LegalDocumentKind Kind, string Title, string Text);

/// <summary>
/// Loads a legal document from the resources (<c>Legal.&lt;Kind&gt;.Title</c> and <c>.Text</c>) in the
/// interface language. A document whose text is missing throws, which the callers report.
/// </summary>
public static class LegalDocumentProvider
{
    public static LegalDocument Load(LegalDocumentKind kind)
    {
        var titleKey = $"Legal.{kind}.Title";
        var textKey = $"Legal.{kind}.Text";
        var title = AppResources.Get(titleKey);
        var text = AppResources.Get(textKey);
        if (text == textKey || title == titleKey)
            throw new InvalidOperationException($"Legal document {kind} is missing from the resources.");

        return new LegalDocument(kind, title, text);
    }
}
