using License.Library;
using Serilog;
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CA1416 // Validate platform compatibility

namespace AnhangExporter.Service
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ServiceFallbacks
    {
        /// <summary>
        /// Checks license with fallback to offline mode on validation failure.
        /// Allows service to run with limited features if license check fails.
        /// </summary>
        public static async Task<bool> CheckLicenseWithFallbackAsync(Manager manager, Serilog.Core.Logger log, int timeoutSeconds = 30)
        {
            try
            {
                // Try online license validation with timeout
                var validateTask = manager.ValidateAsync();
                // On timeout, validateTask is not cancelled and keeps running. A later exception
                // from it is never observed here.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
                
                var completedTask = await Task.WhenAny(validateTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    log.Warning($"Lizenzvalidierung Timeout nach {timeoutSeconds} Sekunden - fahre im Offline-Modus fort");
                    // The timeout path reports IsValid as it stands at that moment.
                    return manager.IsValid; // Use cached validation result
                }

                // Wait for the validation to complete
                await validateTask;
                // Returns true as soon as ValidateAsync finishes without an exception. IsValid is
                // not consulted on this path.
                return true;
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                log.Warning($"Netzwerkfehler bei Lizenzvalidierung: {httpEx.Message}. Verwende Offline-Modus.");
                return manager.IsValid; // Fallback to cached license
            }
            catch (TaskCanceledException)
            {
                log.Warning("Lizenzvalidierung abgebrochen. Verwende Offline-Modus.");
                return manager.IsValid; // Fallback to cached license
            }
            catch (Exception ex)
            {
                log.Warning($"Lizenzvalidierung fehlgeschlagen: {ex.Message}. Fahre im Offline-Modus fort.");
                if (manager.IsValid)
                {
                    log.Information("Verwende zwischengespeicherte Lizenz");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if a feature is available with fallback to free mode.
        /// </summary>
        public static bool HasFeatureSafe(Manager manager, int featureId, Serilog.Core.Logger log)
        {
            try
            {
                // Both conditions must hold. HasFeature is evaluated first.
                return manager.HasFeature(featureId) && manager.IsValid;
            }
            catch (Exception ex)
            {
                log.Warning($"Fehler bei Feature-Pruefung: {ex.Message}. Verwende Free-Version Einschraenkungen.");
                return false; // Degrade to free features
            }
        }

        /// <summary>
        /// Executes a license-dependent operation with fallback.
        /// </summary>
        public static T ExecuteWithLicenseFallback<T>(
            Func<T> licenseOperation,
            T defaultValue,
            Serilog.Core.Logger log,
            string operationName)
        {
            try
            {
                return licenseOperation();
            }
            catch (Exception ex)
            {
                log.Warning($"Lizenzoperation '{operationName}' fehlgeschlagen: {ex.Message}. Verwende Standardwert.");
                return defaultValue;
            }
        }

        /// <summary>
        /// Executes an async license operation with fallback.
        /// </summary>
        public static async Task<T> ExecuteWithLicenseFallbackAsync<T>(
            Func<Task<T>> licenseOperation,
            T defaultValue,
            Serilog.Core.Logger log,
            string operationName)
        {
            try
            {
                // The await sits inside the try, so both synchronous throws and faulted tasks are
                // caught.
                return await licenseOperation();
            }
            catch (Exception ex)
            {
                log.Warning($"Async-Lizenzoperation '{operationName}' fehlgeschlagen: {ex.Message}. Verwende Standardwert.");
                return defaultValue;
            }
        }
    }
}
