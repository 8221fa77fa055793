/*
 * Maps the customer's fixed human-escalation text to a UI resource key, else null.
 */
namespace PriraFen.Core.Support;

public static class SupportProtocolText
{
    public const string HumanEscalationRequest = "请转人工客服";

    public static string? DisplayResourceKey(string text, bool senderIsCustomer)
        => senderIsCustomer && text == HumanEscalationRequest ? "Ui_RequestHumanSupport" : null;
}
