/*
 * Passes a non-blank string that names an existing directory or is any rooted path, and fails
 * null, blank and non-string values.
 */
using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Validation attribute for directory paths
/// </summary>
public class DirectoryExistsAttribute : ValidationAttribute
{
    public override bool IsValid(object? value)
    {
        if (value is string path && !string.IsNullOrWhiteSpace(path))
        {
            try
            {
                // A rooted path passes even if its folder is absent, e.g. C:\New, and an exception
                // from either check counts as invalid.
                return Directory.Exists(path) || Path.IsPathRooted(path);
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    public override string FormatErrorMessage(string name)
    {
        return $"The {name} field must contain a valid directory path.";
    }
}
