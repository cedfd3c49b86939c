/*
 * Runs a two-activity workflow in a test host on the first command-line argument and prints its
 * whole event history; input "hi" passes through upper, then exclaim, and ends as "HI!".
 */
#:project ../src/BriveRel.csproj
using Robotico.Result;
using BriveRel.Runtime;
using BriveRel.Testing;

await using var host = new WorkflowTestHost();
host.Activities.Register("upper", (input, _) => Task.FromResult(Result<string>.Success(input.ToUpperInvariant())));
host.Activities.Register("exclaim", (input, _) => Task.FromResult(Result<string>.Success(input + "!")));
await host.RegisterDefinitionAsync(new(new(TenantId.Default, "shout"), ["upper", "exclaim"]));

var id = (await host.Runtime.StartWorkflowAsync(TenantId.Default, "shout", args[0])).GetValue();
await host.RunToCompletionAsync(id);
foreach (var workflowEvent in (await host.EventStore.LoadHistoryAsync(TenantId.Default, id, 0)).GetValue())
    Console.WriteLine(workflowEvent);
