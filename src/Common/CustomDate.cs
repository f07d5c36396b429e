namespace Sellerix.Common;

public static class CustomDate
{
    /// <summary>
    /// The current Unix time in seconds (UTC).
    /// </summary>
    public static int Now => (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
