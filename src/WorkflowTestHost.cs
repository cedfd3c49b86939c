/*
 * Runs a workflow engine against in-memory event, definition, instance and task stores, a virtual
 * clock and a bounded dispatch channel, so tests need no real workers. The engine writes activity
 * requests into the channel. PumpActivitiesAsync reads them, executes each by name through the
 * local activity host, reports the outcome back to the engine, and then flushes projection writes
 * into the task store. RunToCompletionAsync repeats that pump until the instance's history holds a
 * completion event.
 */
using System.Threading.Channels;
using Robotico.Result;
using BriveRel.Activities;
using BriveRel.Persistence;
using BriveRel.Runtime;

namespace BriveRel.Testing;

/// <summary>
/// In-memory host with virtual clock for engine smoke tests.
/// </summary>
public sealed class WorkflowTestHost : IAsyncDisposable
{
    /// <summary>
    /// This field is not readonly so that ReplaceEngine can swap it; Runtime, the pump and the
    /// projection drain all read it and so use the replacement.
    /// </summary>
    private WorkflowEngine _engine;
    private readonly VirtualClockPort _clock = new();
    private readonly InMemoryEventStore _eventStore = new();
    private readonly InMemoryDefinitionStore _definitionStore = new();
    private readonly InMemoryInstanceStore _instanceStore = new();
    private readonly InMemoryTaskStore _taskStore = new();
    private readonly LocalActivityHost _activityHost = new();
    private readonly Channel<ActivityDispatchRequest> _dispatchChannel =
        WorkflowChannelFactory.CreateBounded<ActivityDispatchRequest>();

    public WorkflowTestHost()
    {
        // The engine gets the host's channel writer, which is how its activity requests reach
        // PumpActivitiesAsync.
        _engine = new WorkflowEngine(
            _eventStore,
            _definitionStore,
            _instanceStore,
            _clock,
            _dispatchChannel.Writer,
            taskStore: _taskStore);
    }

    /// <summary>
    /// Returns the engine current at the time of the call, so a reference taken before
    /// ReplaceEngine keeps pointing at the old engine.
    /// </summary>
    public IWorkflowRuntime Runtime => _engine;

    public VirtualClockPort Clock => _clock;

    public LocalActivityHost Activities => _activityHost;

    public InMemoryEventStore EventStore => _eventStore;

    public InMemoryDefinitionStore DefinitionStore => _definitionStore;

    public InMemoryTaskStore TaskStore => _taskStore;

    /// <summary>In-memory instance store for contract tests.</summary>
    public InMemoryInstanceStore InstanceStore => _instanceStore;

    /// <summary>Channel writer for dispatch assertions (shared with engine).</summary>
    public ChannelWriter<ActivityDispatchRequest> DispatchWriter => _dispatchChannel.Writer;

    /// <summary>Attach a custom engine (e.g. with projection reader) for integration tests.</summary>
    public void ReplaceEngine(WorkflowEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // A replacement engine's dispatches are pumped only if it was built with DispatchWriter,
        // because pumping reads only this host's channel.
        _engine = engine;
    }

    /// <summary>Register a workflow definition.</summary>
    public Task<Result> RegisterDefinitionAsync(WorkflowDefinition definition) =>
        _definitionStore.SaveAsync(definition.Metadata.TenantId, definition);

    /// <summary>Advance virtual time.</summary>
    public Task<DateTimeOffset> AdvanceTimeAsync(TimeSpan delta) => _clock.AdvanceTimeAsync(delta);

    /// <summary>
    /// Complete pending activity dispatches using registered executors.
    /// </summary>
    public async Task PumpActivitiesAsync(CancellationToken cancellationToken = default)
    {
        // TryRead never waits, so the loop stops once the channel is empty; requests the engine
        // writes while applying a result are picked up in the same pass.
        while (_dispatchChannel.Reader.TryRead(out var request))
        {
            var exec = await _activityHost.ExecuteAsync(
                    request.ActivityName,
                    request.InputJson,
                    cancellationToken)
                .ConfigureAwait(false);

            Result apply;
            // An executor failure goes to the engine as an activity failure with its code and
            // message instead of being thrown.
            if (exec.IsError(out var err))
            {
                apply = await _engine.FailActivityAsync(
                        request.TenantId,
                        request.InstanceId,
                        request.InvocationId,
                        err.Code,
                        err.Message,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                apply = await _engine.CompleteActivityAsync(
                        request.TenantId,
                        request.InstanceId,
                        request.InvocationId,
                        exec.GetValue(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // A failed apply is thrown so that the test fails instead of stalling.
            if (apply.IsError(out var applyErr))
                throw new InvalidOperationException($"Activity '{request.ActivityName}' apply failed: {applyErr.Message}");

            // Projections are drained after every request, so task records reflect each activity
            // before the next one runs.
            await DrainProjectionsAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Apply pending projection writes to the in-memory task store (background pump).</summary>
    public async Task DrainProjectionsAsync(CancellationToken cancellationToken = default)
    {
        // Without a projection reader the engine writes task records straight into the task store,
        // so there is nothing to apply.
        if (_engine.ProjectionReader is null)
            return;

        while (_engine.ProjectionReader.TryRead(out var write))
            await _taskStore.UpsertAsync(write.TaskRecord, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pump until instance completes or iteration limit.</summary>
    public async Task RunToCompletionAsync(
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        // With the 10 ms pause below, 32 passes give roughly a third of a second of real waiting
        // plus pump time.
        for (var iteration = 0; iteration < 32; iteration++)
        {
            await PumpActivitiesAsync(cancellationToken).ConfigureAwait(false);
            // History is read only under the default tenant, so an instance under any other tenant
            // never counts as completed here.
            var history = await _eventStore.LoadHistoryAsync(TenantId.Default, instanceId, 0, cancellationToken).ConfigureAwait(false);
            if (history.IsSuccess(out var events) && events.Any(e => e is WorkflowCompletedEvent))
                return;

            // This is a real delay; the virtual clock does not move here.
            await Task.Delay(TimeSpan.FromMilliseconds(10), cancellationToken).ConfigureAwait(false);
        }

        throw new InvalidOperationException($"Workflow {instanceId} did not reach WorkflowCompleted within pump limit.");
    }

    public ValueTask DisposeAsync()
    {
        // TryComplete returns false rather than throwing when the writer is already completed, so
        // disposing twice does not throw.
        _dispatchChannel.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }
}
