/*
 * Declares the runtime's shared types: tenant and instance identifiers, workflow definitions, the
 * clock port, the dispatch request written for each scheduled activity, and the history events.
 * Records compare by value, so events can be checked with equality and identifiers can serve as
 * dictionary keys.
 */
using System.Threading.Channels;
using Robotico.Result;

namespace BriveRel.Runtime;

public interface IClockPort
{
    DateTimeOffset UtcNow { get; }
}

public interface IWorkflowRuntime
{
    Task<Result<WorkflowInstanceId>> StartWorkflowAsync(
        TenantId tenantId, string workflowName, string inputJson, CancellationToken cancellationToken = default);
}

public sealed record TenantId(string Value)
{
    /// <summary>
    /// Any TenantId built from the string "default" equals Default and finds the same dictionary
    /// entries.
    /// </summary>
    public static readonly TenantId Default = new("default");
}

public sealed record WorkflowInstanceId(Guid Value);

public sealed record WorkflowMetadata(TenantId TenantId, string Name);

/// <summary>Activities run in order, each one's output the next one's input.</summary>
public sealed record WorkflowDefinition(WorkflowMetadata Metadata, IReadOnlyList<string> Activities);

public sealed record ActivityDispatchRequest(
    TenantId TenantId, WorkflowInstanceId InstanceId, string InvocationId, string ActivityName, string InputJson);

public static class WorkflowChannelFactory
{
    /// <summary>
    /// Capacity is 1024 with the default wait mode, so once that many items are unread, WriteAsync
    /// waits for a reader.
    /// </summary>
    public static Channel<T> CreateBounded<T>() => Channel.CreateBounded<T>(1024);
}

public abstract record WorkflowEvent(DateTimeOffset Timestamp);

public sealed record ActivityCompletedEvent(DateTimeOffset Timestamp, string InvocationId, string OutputJson)
    : WorkflowEvent(Timestamp);

public sealed record ActivityFailedEvent(DateTimeOffset Timestamp, string InvocationId, string Code, string Message)
    : WorkflowEvent(Timestamp);

public sealed record WorkflowCompletedEvent(DateTimeOffset Timestamp, string OutputJson) : WorkflowEvent(Timestamp);
