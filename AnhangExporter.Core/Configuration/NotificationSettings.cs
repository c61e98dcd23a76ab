using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration settings for Email Notification service
/// </summary>
public class NotificationSettings
{
    /// <summary>
    /// Send notification on successful file processing
    /// </summary>
    public bool SendOnSuccess { get; set; } = false; // Disabled by default to avoid spam

    /// <summary>
    /// Send notification on error
    /// </summary>
    public bool SendOnError { get; set; } = true;

    /// <summary>
    /// Send notification on warning
    /// </summary>
    public bool SendOnWarning { get; set; } = false;

    /// <summary>
    /// Send notification when service starts
    /// </summary>
    public bool SendOnServiceStart { get; set; } = false;

    /// <summary>
    /// Send notification when service stops
    /// </summary>
    public bool SendOnServiceStop { get; set; } = true;

    /// <summary>
    /// Quiet hours start time (24-hour format)
    /// </summary>
    [Range(0, 23)]
    public int QuietHoursStart { get; set; } = 22; // 22:00

    /// <summary>
    /// Quiet hours end time (24-hour format)
    /// </summary>
    [Range(0, 23)]
    public int QuietHoursEnd { get; set; } = 6; // 06:00

    /// <summary>
    /// Disable notifications during quiet hours
    /// </summary>
    public bool RespectQuietHours { get; set; } = true;

    /// <summary>
    /// Maximum emails per hour (spam protection)
    /// </summary>
    [Range(1, 100)]
    public int MaxEmailsPerHour { get; set; } = 10;
}
