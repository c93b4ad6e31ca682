using ControlPlane.Core.Notifications;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Service provider transactional email sender.
/// </summary>
public interface ITransactionalEmailSender
{
    /// <summary>
    /// Callers check this before sending; when it is false no provider is set up for transactional
    /// mail.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// The button argument is nullable, so a message may carry plain body text with no
    /// call-to-action.
    /// </summary>
    Task SendAsync(
        string toEmail,
        string subject,
        string body,
        BotonDeCorreo? boton,
        CancellationToken ct);
}
