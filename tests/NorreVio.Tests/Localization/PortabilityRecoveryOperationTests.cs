using NorreVio.Core.Contracts;
using NorreVio.Desktop.Studio;
using NorreVio.Localization;

namespace NorreVio.Tests.Localization;

public class PortabilityRecoveryOperationTests
{
    // The "Recover interrupted" status line (StudioShellViewModel.InputAndTransfers) names its operation by
    // PortabilityText.Operation(entry.Kind.ToString()); every recovery kind reads as its operation.
    [Fact]
    public void The_recovery_status_line_names_each_recovery_kind_by_its_operation()
    {
        var service = LocalizationService.Current;
        var operations = Enum.GetValues<PortabilityRecoveryKind>().Select(kind => service.Text("Portability.Status.Recovery",
            PortabilityText.Operation(kind.ToString()), PortabilityText.Commit(CommitOutcome.Uncertain), ""));

        Assert.Equal(["Export", "Duplicate", "Cover"], operations.Select(line => line.Split(' ')[0]));
    }
}
