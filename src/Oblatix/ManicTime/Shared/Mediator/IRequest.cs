namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request answered by the one <see cref="IRequestHandler{TRequest,TResponse}"/> registered for it.
/// </summary>
public interface IRequest<TResponse>;

public interface IRequestHandler<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
