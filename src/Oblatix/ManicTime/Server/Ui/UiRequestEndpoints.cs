using System.Reflection;
using System.Text.Json;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiRequestEndpoints
{
    /// <summary>
    /// Maps POST /ui/{RequestName} for every [UiRequest] type; the request's attribute is the
    /// endpoint's metadata.
    /// </summary>
    public static IEndpointRouteBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
    {
        // The lookup asks for non-public static methods, so HandleAsync must stay private static
        // or startup fails on the null result.
        var handle = typeof(UiRequestEndpoints).GetMethod(nameof(HandleAsync), BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var requestType in typeof(UiRequestEndpoints).Assembly.GetTypes())
        {
            if (requestType.GetCustomAttribute<UiRequestAttribute>() is not { } attribute)
                continue;
            // Single throws at startup if a [UiRequest] type implements IRequest<> more than once,
            // or not at all.
            var responseType = requestType.GetInterfaces()
                .Single(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0];
            // The route uses the bare type name, so two request types with the same simple name
            // map to the same path.
            endpoints.MapPost("/ui/" + requestType.Name, handle.MakeGenericMethod(requestType, responseType).CreateDelegate<RequestDelegate>())
                .WithMetadata(attribute);
        }

        return endpoints;
    }

    private static async Task HandleAsync<TRequest, TResponse>(HttpContext context) where TRequest : IRequest<TResponse>
    {
        var request = await JsonSerializer.DeserializeAsync<TRequest>(context.Request.Body, UiRequestJsonOptions.DefaultNotIndented, context.RequestAborted);
        var handler = context.RequestServices.GetRequiredService<IRequestHandler<TRequest, TResponse>>();
        var response = await handler.Handle(request, context.RequestAborted);
        await context.Response.WriteAsJsonAsync(response, UiRequestJsonOptions.DefaultNotIndented, context.RequestAborted);
    }
}
