namespace Dravonix.Sdk.Core.Errors;

/// <summary>
/// Stable code strings for DravonixSdkException. Token acquisition uses Unexpected for a missing
/// BaseUrl and AuthenticationRequired for missing credentials.
/// </summary>
public static class DravonixSdkErrorCodes
{
    public const string AuthenticationRequired = "AUTHENTICATION_REQUIRED";
    public const string PermissionDenied = "PERMISSION_DENIED";
    public const string NotFound = "NOT_FOUND";
    public const string Conflict = "CONFLICT";
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string ResourceLimitExceeded = "RESOURCE_LIMIT_EXCEEDED";
    public const string TransientFailure = "TRANSIENT_FAILURE";
    public const string TenantMismatch = "TENANT_MISMATCH";
    public const string Unexpected = "UNEXPECTED";
}
