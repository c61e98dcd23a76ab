/*
 * Runs DataAnnotations validation on an object and then once more on each non-null public property
 * value, one level down, and adds every failure to the caller's list.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Extension methods for validation
/// </summary>
public static class ValidationExtensions
{
    public static bool TryValidateObjectRecursively<T>(
        T obj, 
        ValidationContext context, 
        List<System.ComponentModel.DataAnnotations.ValidationResult> results)
    {
        if (obj == null) return true;

        var isValid = Validator.TryValidateObject(obj, context, results, validateAllProperties: true);

        // Check nested objects
        var properties = context.ObjectType.GetProperties();
        foreach (var property in properties)
        {
            // A string is validated like any other value and passes. A list or dictionary is
            // validated as the collection itself, so attributes on its items and on deeper objects
            // are not checked.
            var value = property.GetValue(obj);
            if (value != null)
            {
                var nestedContext = new ValidationContext(value);
                var nestedResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                
                if (!Validator.TryValidateObject(value, nestedContext, nestedResults, validateAllProperties: true))
                {
                    isValid = false;
                    results.AddRange(nestedResults);
                }
            }
        }

        return isValid;
    }
}
