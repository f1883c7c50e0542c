/*
 * The cloud account's records as CloudClient reads them, and the two errors it throws: a failed
 * request with the service's error code and HTTP status, and a missing or rejected sign-in.
 */
using System.Text.Json;

namespace ZallaNor.ArcGISPro.Services;

public sealed record CloudOrganization(string Id, string Name);

public sealed record CloudProject(string Id, string Name);

/// <summary>A backup uploaded from the phone; project details come from its metadata.</summary>
public sealed record CloudBackup(
    string Id, string Name, string DownloadUrl, long Size, string Sha256, string ProjectId,
    JsonElement? Extras = null)
{
    public string? SourceProjectId => CloudMetadata.Text(Extras, "proyectoId");
    public string? ProjectName => CloudMetadata.Text(Extras, "proyecto");
}

public class CloudApiException : Exception
{
    public CloudApiException(string code, string message, int statusCode) : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public int StatusCode { get; }
}

public sealed class CloudAuthenticationException : Exception
{
    public CloudAuthenticationException(string message) : base(message) { }
}
