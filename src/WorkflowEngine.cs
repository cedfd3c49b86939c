/*
 * Drives each instance one activity at a time. StartWorkflowAsync and every accepted activity
 * result call ContinueAsync, which either ends the instance or saves the next step, records it as
 * Scheduled and writes a dispatch request for it. A result is accepted only for the invocation id
 * the saved instance waits on, and it is appended and projected before the instance advances. Task
 * records go to the task store if one is given, otherwise to the projection channel.
 */
using System.Threading.Channels;
using Robotico.Result;
using BriveRel.Persistence;

namespace BriveRel.Runtime;

public sealed class WorkflowEngine(
    InMemoryEventStore eventStore,
    InMemoryDefinitionStore definitionStore,
    InMemoryInstanceStore instanceStore,
    IClockPort clock,
    ChannelWriter<ActivityDispatchRequest> dispatchWriter,
    InMemoryTaskStore? taskStore = null) : IWorkflowRuntime
{
    /// <summary>
    /// This channel exists only when taskStore is null, which is why ProjectAsync can use it with
    /// the null-forgiving operator.
    /// </summary>
    private readonly Channel<TaskProjectionWrite>? _projections =
        taskStore is null ? WorkflowChannelFactory.CreateBounded<TaskProjectionWrite>() : null;

    /// <summary>Task records, when the engine has no task store; else null.</summary>
    public ChannelReader<TaskProjectionWrite>? ProjectionReader => _projections?.Reader;

    public async Task<Result<WorkflowInstanceId>> StartWorkflowAsync(
        TenantId tenantId, string workflowName, string inputJson, CancellationToken cancellationToken = default)
    {
        if (definitionStore.Find(tenantId, workflowName) is not { } definition)
            return Result<WorkflowInstanceId>.Failure("workflow.unknown", $"No workflow '{workflowName}'.");

        // Step -1 makes ContinueAsync's increment land on activity 0; with no activities, the
        // instance ends at once with a WorkflowCompletedEvent carrying the input.
        var instance = new WorkflowInstance(tenantId, new(Guid.NewGuid()), definition, -1, null);
        await ContinueAsync(instance, inputJson, cancellationToken).ConfigureAwait(false);
        return Result<WorkflowInstanceId>.Success(instance.Id);
    }

    public Task<Result> CompleteActivityAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId,
        string outputJson, CancellationToken cancellationToken = default) => ApplyAsync(tenantId, instanceId,
        invocationId, new ActivityCompletedEvent(clock.UtcNow, invocationId, outputJson), cancellationToken);

    public Task<Result> FailActivityAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId,
        string code, string message, CancellationToken cancellationToken = default) => ApplyAsync(tenantId, instanceId,
        invocationId, new ActivityFailedEvent(clock.UtcNow, invocationId, code, message), cancellationToken);

    private async Task<Result> ApplyAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId,
        WorkflowEvent result, CancellationToken cancellationToken)
    {
        // Unknown instances, ended ones (whose InvocationId is null) and stale ids are rejected,
        // so a second result for the same invocation fails.
        if (instanceStore.Find(tenantId, instanceId) is not { } instance || instance.InvocationId != invocationId)
            return Result.Failure("invocation.unexpected", $"Not waiting on '{invocationId}'.");

        eventStore.Append(tenantId, instanceId, result);
        var outputJson = (result as ActivityCompletedEvent)?.OutputJson;
        // Only a completed event carries output; a failure gives null, which marks the record
        // Failed and makes ContinueAsync end the workflow.
        var status = outputJson is null ? TaskRecordStatus.Failed : TaskRecordStatus.Completed;
        await ProjectAsync(instance, status, cancellationToken).ConfigureAwait(false);
        // The projection used the instance as loaded, so it updated the finished invocation before
        // a new one is assigned here.
        await ContinueAsync(instance, outputJson, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    // A failure (no input) ends the workflow, as its last activity does.
    private async Task ContinueAsync(WorkflowInstance instance, string? inputJson, CancellationToken cancellationToken)
    {
        // Example: from step 0 of a two-activity definition, next is step 1; from step 1,
        // next.Step is 2, which equals the count, so the workflow completes.
        var next = instance with { Step = instance.Step + 1, InvocationId = Guid.NewGuid().ToString() };
        if (inputJson is null || next.Step == instance.Definition.Activities.Count)
        {
            if (inputJson is not null)
                eventStore.Append(instance.TenantId, instance.Id, new WorkflowCompletedEvent(clock.UtcNow, inputJson));
            // The ended instance clears InvocationId, which makes ApplyAsync reject any later
            // result.
            instanceStore.Save(instance with { InvocationId = null });
            return;
        }

        // The instance is saved before dispatch, so a result for the new invocation id finds it
        // waiting.
        instanceStore.Save(next);
        await ProjectAsync(next, TaskRecordStatus.Scheduled, cancellationToken).ConfigureAwait(false);
        await dispatchWriter.WriteAsync(new(next.TenantId, next.Id, next.InvocationId, next.Definition.Activities[next.Step],
            inputJson), cancellationToken).ConfigureAwait(false);
    }

    private async Task ProjectAsync(WorkflowInstance instance, TaskRecordStatus status, CancellationToken cancellationToken)
    {
        var record = new TaskRecord(instance.Id, instance.InvocationId!, instance.Definition.Activities[instance.Step], status);
        if (taskStore is null)
            await _projections!.Writer.WriteAsync(new(record), cancellationToken).ConfigureAwait(false);
        else
            await taskStore.UpsertAsync(record, cancellationToken).ConfigureAwait(false);
    }
}
