// Replacement for the unserved package MagicOnion: only the contract types that
// 005_NexusRetailShared's Interfaces/gRPC declare (the server that implements them is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MagicOnion;

/// <summary>Marks a service contract; TSelf is the contract interface itself.</summary>
public interface IService<TSelf>
{
}

/// <summary>The awaitable result of a unary call: a ready value or a task that yields it.</summary>
public readonly struct UnaryResult<T>
{
    private readonly Task<T>? _task;
    private readonly T _value;

    public UnaryResult(T value) { _value = value; _task = null; }
    public UnaryResult(Task<T> task) { _value = default!; _task = task; }

    public Task<T> AsTask() => _task ?? Task.FromResult(_value);
    public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();

    public static implicit operator UnaryResult<T>(T value) => new(value);
}

/// <summary>The result of a server-streaming call: the items as the server sends them.</summary>
public sealed class ServerStreamingResult<T>
{
    public ServerStreamingResult(IAsyncEnumerable<T> responseStream) => ResponseStream = responseStream;
    public IAsyncEnumerable<T> ResponseStream { get; }
}
