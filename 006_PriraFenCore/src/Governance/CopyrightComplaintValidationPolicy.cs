using System.Net.Mail;

namespace PriraFen.Core.Governance;

public static class CopyrightComplaintValidationPolicy
{
    public static CopyrightComplaintValidationError Validate(CopyrightComplaintDraft draft)
    {
        // A null draft throws instead of returning an error code.
        ArgumentNullException.ThrowIfNull(draft);

        if (string.IsNullOrWhiteSpace(draft.TargetId))
        {
            return CopyrightComplaintValidationError.MissingTarget;
        }

        if (string.IsNullOrWhiteSpace(draft.RightsHolderName))
        {
            return CopyrightComplaintValidationError.RightsHolderRequired;
        }

        if (string.IsNullOrWhiteSpace(draft.ContactEmail))
        {
            return CopyrightComplaintValidationError.EmailRequired;
        }

        // The address is trimmed before parsing, so surrounding spaces do not make it invalid.
        if (!MailAddress.TryCreate(draft.ContactEmail.Trim(), out _))
        {
            return CopyrightComplaintValidationError.EmailInvalid;
        }

        if (string.IsNullOrWhiteSpace(draft.ContactPhone))
        {
            return CopyrightComplaintValidationError.PhoneRequired;
        }

        if (!IsValidPhone(draft.ContactPhone))
        {
            return CopyrightComplaintValidationError.PhoneInvalid;
        }

        if (string.IsNullOrWhiteSpace(draft.OriginalWorkDescription))
        {
            return CopyrightComplaintValidationError.WorkDescriptionRequired;
        }

        if (string.IsNullOrWhiteSpace(draft.SignatureText))
        {
            return CopyrightComplaintValidationError.SignatureRequired;
        }

        if (!draft.DeclarationSigned)
        {
            return CopyrightComplaintValidationError.DeclarationRequired;
        }

        return CopyrightComplaintValidationError.None;
    }

    private static bool IsValidPhone(string phone)
    {
        var normalized = phone.Trim();
        var digitCount = normalized.Count(char.IsDigit);
        // After trimming, 6 to 20 digits inclusive are required, and char.IsDigit also counts
        // non-ASCII digits.
        if (digitCount is < 6 or > 20)
        {
            return false;
        }

        // Every character must be a digit, plus sign, hyphen, parenthesis or whitespace. For
        // example, "+1 (555) 123-4567" passes with 11 digits, while any letter fails.
        return normalized.All(character =>
            char.IsDigit(character) ||
            character is '+' or '-' or '(' or ')' ||
            char.IsWhiteSpace(character));
    }
}
