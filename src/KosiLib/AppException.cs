namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// An error the program reports to the user, with a numeric code.
/// </summary>
public class AppException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
