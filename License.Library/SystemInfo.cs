namespace License.Library;

public static class SystemInfo
{
    /// <summary>
    /// Hardware-ID: Hash aus Rechnername, Prozessoranzahl, Betriebssystem und Softwarename
    /// </summary>
    public static string GetSystemInfo(string softwareName)
    {
        var raw = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}|{softwareName}";
        return LicenseDefinitions.Hash(raw, LicenseDefinitions.HASH_SALT).Substring(0, 16);
    }
}
