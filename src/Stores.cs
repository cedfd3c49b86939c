/*
 * Dictionary-backed stores used by the engine: definitions keyed by tenant and name, event
 * histories per instance that only grow, the latest state of each instance, and task records keyed
 * by invocation id. Missing keys give null or a failed Result rather than an exception.
 */
using Robotico.Result;
using BriveRel.Runtime;

namespace BriveRel.Persistence;

public sealed class InMemoryDefinitionStore
{
    private readonly Dictionary<(TenantId, string), WorkflowDefinition> _definitions = [];

    public Task<Result> SaveAsync(TenantId tenantId, WorkflowDefinition definition)
    {
        // The key uses the tenantId argument, not Metadata.TenantId, and saving the same name
        // again replaces the definition.
        _definitions[(tenantId, definition.Metadata.Name)] = definition;
        return Task.FromResult(Result.Success());
    }

    public WorkflowDefinition? Find(TenantId tenantId, string name) => _definitions.GetValueOrDefault((tenantId, name));
}

public sealed class InMemoryEventStore
{
    private readonly Dictionary<(TenantId, WorkflowInstanceId), List<WorkflowEvent>> _histories = [];

    public void Append(TenantId tenantId, WorkflowInstanceId instanceId, WorkflowEvent workflowEvent)
    {
        // The first event for an instance creates its list.
        if (!_histories.TryGetValue((tenantId, instanceId), out var history))
            _histories[(tenantId, instanceId)] = history = [];
        history.Add(workflowEvent);
    }

    /// <summary>
    /// A history exists only once an event is appended, so a started instance still waiting on its
    /// first activity reads as instance.unknown. With three events, fromPosition 1 returns the last
    /// two.
    /// </summary>
    public Task<Result<IReadOnlyList<WorkflowEvent>>> LoadHistoryAsync(
        TenantId tenantId, WorkflowInstanceId instanceId, int fromPosition, CancellationToken cancellationToken = default) =>
        Task.FromResult(_histories.TryGetValue((tenantId, instanceId), out var history)
            ? Result<IReadOnlyList<WorkflowEvent>>.Success(history[fromPosition..])
            : Result<IReadOnlyList<WorkflowEvent>>.Failure("instance.unknown", $"Unknown {instanceId}."));
}

/// <summary>Waits on activity <see cref="Step"/> as <see cref="InvocationId"/>; null once ended.</summary>
public sealed record WorkflowInstance(
    TenantId TenantId, WorkflowInstanceId Id, WorkflowDefinition Definition, int Step, string? InvocationId);

public sealed class InMemoryInstanceStore
{
    private readonly Dictionary<(TenantId, WorkflowInstanceId), WorkflowInstance> _instances = [];

    /// <summary>
    /// Overwrites the previous state, so only the latest step of each instance is kept.
    /// </summary>
    public void Save(WorkflowInstance instance) => _instances[(instance.TenantId, instance.Id)] = instance;

    public WorkflowInstance? Find(TenantId tenantId, WorkflowInstanceId id) => _instances.GetValueOrDefault((tenantId, id));
}

public enum TaskRecordStatus { Scheduled, Completed, Failed }

public sealed record TaskRecord(WorkflowInstanceId InstanceId, string InvocationId, string ActivityName, TaskRecordStatus Status);

public sealed record TaskProjectionWrite(TaskRecord TaskRecord);

public sealed class InMemoryTaskStore
{
    private readonly Dictionary<string, TaskRecord> _records = [];

    /// <summary>
    /// The key is the invocation id alone, so a Completed or Failed record replaces the Scheduled
    /// one for the same activity run.
    /// </summary>
    public Task UpsertAsync(TaskRecord record, CancellationToken cancellationToken = default)
    {
        _records[record.InvocationId] = record;
        return Task.CompletedTask;
    }

    public IReadOnlyList<TaskRecord> ListByInstance(WorkflowInstanceId id) => [.. _records.Values.Where(r => r.InstanceId == id)];
}
