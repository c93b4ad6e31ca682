namespace ControlPlane.Core.Notifications;

/// <summary>El llamado a la acción opcional de un correo: su texto y su enlace.</summary>
public sealed record BotonDeCorreo(string Texto, string Url);
