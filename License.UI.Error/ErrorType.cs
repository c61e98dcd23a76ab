/*
 * Severity levels that an Error entry carries for handlers to present.
 */
namespace License.UI.Error
{
    public enum ErrorType
    {
        Error,
        Warning,
        Information
    }
}
