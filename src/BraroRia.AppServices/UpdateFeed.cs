using System.Collections.Generic;

namespace BraroRia.AppServices;

/// <summary>
/// Contrato de la feed firmada. Estos records se serializan tal cual al payload
/// que el operador firma; mantener los nombres estables — cambiarlos
/// rompería la verificación de feeds emitidos por releases anteriores.
/// </summary>
public sealed record ReleaseInfo(
    string Version,
    string Url,
    string Sha256,
    long Size,
    string Notes,
    Dictionary<string, string>? LocalizedNotes = null)
{
    /// <summary>
    /// Texto para mostrar al usuario en el diálogo de actualización: la versión
    /// localizada para el idioma de la app cuando existe, con fallback al texto
    /// original.
    /// </summary>
    public string DisplayNotes =>
        LocalizedNotes?.GetValueOrDefault(AppLocalizer.Code) ?? AppLocalizer.T(Notes);
}

/// <summary>
/// Nested in UpdateFeed.Announcements, so it is serialized into the signed payload too; its member
/// names must stay stable like ReleaseInfo's.
/// </summary>
public sealed record Announcement(
    string Id,
    string Title,
    string Body,
    Dictionary<string, string>? LocalizedTitles = null,
    Dictionary<string, string>? LocalizedBodies = null)
{
    /// <summary>
    /// Texto para mostrar en la tarjeta de noticias: idioma actual de la app
    /// con fallback al original.
    /// </summary>
    public string DisplayTitle =>
        LocalizedTitles?.GetValueOrDefault(AppLocalizer.Code) ?? AppLocalizer.T(Title);

    /// <summary>
    /// Uses the original Body when LocalizedBodies is null or holds no entry, or a null one, for
    /// the current language code.
    /// </summary>
    public string DisplayBody =>
        LocalizedBodies?.GetValueOrDefault(AppLocalizer.Code) ?? AppLocalizer.T(Body);
}

/// <summary>
/// Root of the feed; renaming members changes the serialized shape that existing signatures cover.
/// </summary>
public sealed record UpdateFeed(
    int SchemaVersion,
    System.DateTimeOffset PublishedAt,
    Dictionary<string, ReleaseInfo> Releases,
    Announcement[] Announcements);

/// <summary>
/// Envoltorio con el que se publica la feed: el payload tal
/// cual va firmado y la firma del payload.
/// </summary>
public sealed record SignedFeed(string Payload, string Signature);
