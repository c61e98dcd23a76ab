namespace License.Requests
{
    /// <summary>
    /// Gemeinsame Daten jeder Anfrage an den Lizenzserver
    /// </summary>
    public class BaseRequest
    {
        public string HardwareId { get; set; } = string.Empty;
        public int SoftwareId { get; set; }
        public Version Version { get; set; } = new Version(1, 0, 0, 0);
    }

    public class ActivateRequest : BaseRequest
    {
        public string CustomerActivationName { get; set; } = string.Empty;
        public string License { get; set; } = string.Empty;
    }

    public class ValidateRequest : ActivateRequest
    {
        public int LicenseTypeId { get; set; }
    }

    public class HeartbeatRequest : BaseRequest
    {
        public string License { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
    }

    /// <summary>
    /// Registrierung einer Demo- oder Free-Lizenz mit den Kundendaten aus dem Register-Fenster
    /// </summary>
    public class RegisterRequest : BaseRequest
    {
        public int LicenseTypeId { get; set; }
        public string CustomerActivationName { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
    }
}
