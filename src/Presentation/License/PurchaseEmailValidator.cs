namespace AlwaysAwake.App.Presentation.License;

/// <summary>
/// The e-mail check of the purchase window: not empty, no spaces, exactly one '@' with text before
/// it, and a domain with a dot that neither starts nor ends it.
/// </summary>
public static class PurchaseEmailValidator
{
    public static bool IsValid(string email)
    {
        if (string.IsNullOrEmpty(email) || email.Any(char.IsWhiteSpace))
            return false;

        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@'))
            return false;

        var domain = email[(at + 1)..];
        var dot = domain.IndexOf('.');
        return dot > 0 && !domain.EndsWith('.');
    }
}
