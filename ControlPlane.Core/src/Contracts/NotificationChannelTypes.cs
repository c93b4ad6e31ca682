/*
 * Defines string constants for four notification channel kinds; each value is spelled exactly like
 * its member name, so nameof and the constant give the same text.
 */
namespace ControlPlane.Core.Contracts
{
    public static class NotificationChannelTypes
    {
        public const string Webhook = "Webhook";
        public const string Slack = "Slack";
        public const string Smtp = "Smtp";
        public const string PlatformEmail = "PlatformEmail";
    }
}
