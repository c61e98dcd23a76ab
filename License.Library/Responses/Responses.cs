namespace License.Responses
{
    /// <summary>
    /// Antwort des Lizenzservers; StatusCode ist der HTTP-Status der Antwort
    /// </summary>
    public class BaseResponse
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class LicenseResponse : BaseResponse
    {
        public Library.License? License { get; set; }
    }

    public class HeartbeatResponse : BaseResponse;
}
