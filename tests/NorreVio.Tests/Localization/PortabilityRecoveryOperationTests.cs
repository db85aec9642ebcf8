using NorreVio.Core.Contracts;
using NorreVio.Desktop.Studio;
using NorreVio.Localization;

namespace NorreVio.Tests.Localization;

public class PortabilityRecoveryOperationTests
{
    // StudioShellViewModel.ReconcileRecoveryAsync names the operation of its status line by
    // PortabilityText.Operation(entry.Kind.ToString()); every recovery kind reads as its operation.
    [Theory]
    [InlineData(PortabilityRecoveryKind.Profile7Export, "Portability.Operation.Export")]
    [InlineData(PortabilityRecoveryKind.ProfileDuplicate, "Portability.Operation.Duplicate")]
    [InlineData(PortabilityRecoveryKind.ProfileCover1, "Portability.Operation.Cover")]
    public void The_recovery_status_line_names_each_recovery_kind_by_its_operation(PortabilityRecoveryKind kind, string operationKey)
    {
        var service = LocalizationService.Current;

        var line = service.Text("Portability.Status.Recovery",
            PortabilityText.Operation(kind.ToString()), PortabilityText.Commit(CommitOutcome.Uncertain), "");

        Assert.Equal(service.Text(operationKey) + " " + service.Text("Portability.Commit.Uncertain") + " ", line);
        Assert.Equal(3, Enum.GetValues<PortabilityRecoveryKind>().Length);
    }
}
