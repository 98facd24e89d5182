using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace PersonalCloud.Server.Endpoints;

/// <summary>
/// Checks the handler arguments whose type is one of the filter's type arguments before the handler
/// runs: text must hold no control characters, numbers must not be negative, and objects must pass
/// their data annotations. Any failure answers 400 with a validation problem.
/// </summary>
public class RequestValidationFilter<T1> : IEndpointFilter
{
    /// <summary>
    /// Compared with each argument's exact runtime type. Nullable type arguments are unwrapped
    /// because a boxed nullable carries its underlying type.
    /// </summary>
    protected virtual Type[] CheckedTypes => [typeof(T1)];

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // Names come from the handler's MethodInfo metadata. When the metadata is missing or
        // shorter, "argument{index}" is used.
        var parameters = context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<MethodInfo>()?.GetParameters();
        var errors = new Dictionary<string, string[]>();
        for (var index = 0; index < context.Arguments.Count; index++)
        {
            var argument = context.Arguments[index];
            // Null arguments and subtypes of the listed types are never validated.
            if (argument is null || !CheckedTypes.Any(type => (Nullable.GetUnderlyingType(type) ?? type) == argument.GetType()))
            {
                continue;
            }

            var name = parameters is not null && index < parameters.Length ? parameters[index].Name ?? $"argument{index}" : $"argument{index}";
            var error = Validate(argument);
            if (error is not null)
            {
                errors[name] = [error];
            }
        }

        // Every failing argument is collected first, so a single 400 lists all errors.
        return errors.Count > 0 ? Results.ValidationProblem(errors) : await next(context);
    }

    private static string? Validate(object argument)
    {
        switch (argument)
        {
            case string text:
                return text.Any(char.IsControl) ? "Kontrol karakteri iceremez." : null;
            // Negative long or int values fail. Zero passes. Other types are checked against all
            // their data annotations.
            case long number when number < 0:
            case int small when small < 0:
                return "Negatif olamaz.";
            case long or int:
                return null;
            default:
                var results = new List<ValidationResult>();
                return Validator.TryValidateObject(argument, new ValidationContext(argument), results, true)
                    ? null
                    : string.Join(" ", results.Select(result => result.ErrorMessage));
        }
    }
}

/// <summary>
/// Only widens CheckedTypes. The checking logic stays in the base class.
/// </summary>
public class RequestValidationFilter<T1, T2> : RequestValidationFilter<T1>
{
    protected override Type[] CheckedTypes => [typeof(T1), typeof(T2)];
}

public class RequestValidationFilter<T1, T2, T3> : RequestValidationFilter<T1>
{
    protected override Type[] CheckedTypes => [typeof(T1), typeof(T2), typeof(T3)];
}
