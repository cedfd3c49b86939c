/*
 * Runs workflows through the test host: a two-step workflow completes with task records written
 * directly or through the projection channel, and a failing first activity ends the workflow,
 * after which stray results are rejected.
 */
using Robotico.Result;
using BriveRel.Persistence;
using BriveRel.Runtime;
using BriveRel.Testing;
using Xunit;

namespace BriveRel.Tests;

public sealed class WorkflowTestHostTests
{
    private readonly WorkflowTestHost _host = new();

    private async Task<WorkflowInstanceId> StartAsync(params string[] activities)
    {
        _host.Activities.Register("upper", (input, _) => Task.FromResult(Result<string>.Success(input.ToUpperInvariant())));
        _host.Activities.Register("exclaim", (input, _) => Task.FromResult(Result<string>.Success(input + "!")));
        await _host.RegisterDefinitionAsync(new(new(TenantId.Default, "flow"), activities));
        return (await _host.Runtime.StartWorkflowAsync(TenantId.Default, "flow", "hi")).GetValue();
    }

    private async Task<WorkflowEvent> LastEventAsync(WorkflowInstanceId id) =>
        (await _host.EventStore.LoadHistoryAsync(TenantId.Default, id, 0)).GetValue()[^1];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Activities_run_in_order_to_completion(bool projected)
    {
        // This engine has no task store, yet the assertion below still expects the records in
        // TaskStore.
        if (projected)
            _host.ReplaceEngine(new(_host.EventStore, _host.DefinitionStore, _host.InstanceStore, _host.Clock, _host.DispatchWriter));
        var id = await StartAsync("upper", "exclaim");
        // Time moves before the activities run, so the completion event must carry the later
        // timestamp.
        var later = await _host.AdvanceTimeAsync(TimeSpan.FromHours(1));

        await _host.RunToCompletionAsync(id);

        Assert.Equal(new WorkflowCompletedEvent(later, "HI!"), await LastEventAsync(id));
        Assert.Equal([TaskRecordStatus.Completed, TaskRecordStatus.Completed], _host.TaskStore.ListByInstance(id).Select(r => r.Status));
    }

    [Fact]
    public async Task A_failed_activity_ends_the_workflow_and_stray_results_are_rejected()
    {
        // The first activity has no executor, so the workflow ends before upper is ever scheduled.
        var id = await StartAsync("unregistered", "upper");

        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.RunToCompletionAsync(id));

        Assert.Equal("activity.unregistered", Assert.IsType<ActivityFailedEvent>(await LastEventAsync(id)).Code);
        var record = Assert.Single(_host.TaskStore.ListByInstance(id));
        Assert.Equal(TaskRecordStatus.Failed, record.Status);
        Assert.True((await ((WorkflowEngine)_host.Runtime).CompleteActivityAsync(TenantId.Default, new(Guid.NewGuid()), "", "")).IsError(out _));
        // The definition was saved only under the default tenant.
        Assert.True((await _host.Runtime.StartWorkflowAsync(new("other"), "flow", "")).IsError(out _));
        // This replays the ended instance's old invocation, which the engine now rejects, and the
        // pump is expected to throw.
        _host.DispatchWriter.TryWrite(new(TenantId.Default, id, record.InvocationId, "upper", ""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.PumpActivitiesAsync());
    }
}
