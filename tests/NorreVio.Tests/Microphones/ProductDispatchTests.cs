/*
 * Tests the static checks of ProductEngineDispatch and ProductInstallation against a temporary
 * machine folder. ProductEvidenceRoot and ProductLedgerRoot are static settings. The constructor
 * points them at Evidence and Ledger folders under a unique root, and Dispose puts the saved
 * values back. Operation ids are "p05-" followed by a new GUID, so each call gets a fresh folder
 * name.
 */
using NorreVio.Core.Contracts;
using NorreVio.MicrophoneIntegration;

namespace NorreVio.Tests.Microphones;

/// <summary>The protected operation's rules that hold before and after the elevated worker: refusal, evidence location, single use, reparse points.</summary>
public sealed class ProductDispatchTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "norrevio-dispatch-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor changes the static roots, so that Dispose can restore them.
    /// </summary>
    readonly (string Evidence, string Ledger) saved = (ProductEngineDispatch.ProductEvidenceRoot, ProductEngineDispatch.ProductLedgerRoot);

    public ProductDispatchTests()
    {
        ProductEngineDispatch.ProductEvidenceRoot = Path.Combine(root, "Machine", "Evidence");
        ProductEngineDispatch.ProductLedgerRoot = Path.Combine(root, "Machine", "Ledger");
        Directory.CreateDirectory(ProductEngineDispatch.ProductEvidenceRoot);
        Directory.CreateDirectory(ProductEngineDispatch.ProductLedgerRoot);
    }

    static string Operation() => "p05-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void A_worker_without_privileges_refuses_and_the_studio_reads_its_diagnostics_from_the_member_reason()
    {
        var execution = Path.Combine(ProductEngineDispatch.ProductEvidenceRoot, Operation(), "execution");
        Directory.CreateDirectory(execution);
        // With no required privileges the check does not refuse and never calls the diagnostics
        // callback, which would throw if called. No refusal is recorded.
        Assert.False(ProductEngineDispatch.RefuseWithoutPrivileges(execution, [], () => throw new InvalidOperationException()));
        Assert.Null(ProductEngineDispatch.PrivilegeRefusal(3, execution));

        // A required privilege absent from the diagnostics causes a refusal. PrivilegeRefusal then
        // yields nothing for 1 and a refusal for 3.
        Assert.True(ProductEngineDispatch.RefuseWithoutPrivileges(execution, ["SeRestorePrivilege"], () => "{\"user\":\"S-1-5-21-1\",\"privileges\":[]}"));
        Assert.Null(ProductEngineDispatch.PrivilegeRefusal(1, execution));
        var refusal = ProductEngineDispatch.PrivilegeRefusal(3, execution);
        Assert.NotNull(refusal);

        // EngineStructuralBatch keeps a failed member's exception text as its reason.
        var member = new MicrophoneMemberResult("{0.0.1.00000000}.{1}", "Integrate", "Failed", refusal.ToString(), false);
        // Extract recovers the diagnostics JSON from a member reason that holds the refusal's
        // ToString text. An unrelated exception text yields null.
        Assert.Equal("{\"user\":\"S-1-5-21-1\",\"privileges\":[]}", ProductPrivileges.Extract(member.Reason));
        Assert.Null(ProductPrivileges.Extract(new IOException("Protected child has no successful terminal receipt").ToString()));
    }

    [Fact]
    public void The_worker_writes_evidence_only_inside_its_reviewed_operation_package_and_consumes_it_once()
    {
        var operation = Operation();
        var execution = Path.Combine(ProductEngineDispatch.ProductEvidenceRoot, operation, "execution");
        // An execution folder under ProductEvidenceRoot yields its operation name. A path outside
        // that root throws, and so does the p05-other operation under it.
        Assert.Equal(operation, ProductEngineDispatch.RequireProductEvidenceLocation(execution));
        Assert.Throws<IOException>(() => ProductEngineDispatch.RequireProductEvidenceLocation(Path.Combine(root, operation, "execution")));
        Assert.Throws<IOException>(() => ProductEngineDispatch.RequireProductEvidenceLocation(Path.Combine(ProductEngineDispatch.ProductEvidenceRoot, "p05-other", "execution")));
        // RunWorker, given an execution folder outside the evidence root, returns 1 and creates no
        // operation folder there.
        Assert.Equal(1, ProductEngineDispatch.RunWorker(Path.Combine(root, "selection.json"), Path.Combine(root, "token.json"),
            Path.Combine(root, operation, "execution"), false, new string('a', 64), new string('b', 64)));
        Assert.False(Directory.Exists(Path.Combine(root, operation)));

        var selection = new ProductEngineSessionSelection(root, "", "", "", "", "") { OperationsDirectory = Path.Combine(root, "Machine", "Operations") };
        // The first consumption writes a ledger file named after the operation. A second
        // consumption of the same execution throws, so each operation is consumed once.
        ProductEngineDispatch.ConsumeProductLedger(selection, execution);
        Assert.True(File.Exists(Path.Combine(ProductEngineDispatch.ProductLedgerRoot, operation + ".json")));
        Assert.Throws<IOException>(() => ProductEngineDispatch.ConsumeProductLedger(selection, execution));
    }

    [Fact]
    public void A_machine_path_redirected_by_a_link_is_refused()
    {
        var machine = Path.Combine(root, "Machine");
        var operations = Path.Combine(machine, "Operations");
        Directory.CreateDirectory(operations);
        // Real directories pass, and so does a path below them that does not exist yet.
        ProductInstallation.RequireNoReparse(operations, root);
        ProductInstallation.RequireNoReparse(Path.Combine(operations, "p05-not-yet-created"), root);

        var elsewhere = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        var linked = Path.Combine(machine, "Logs");
        Directory.CreateSymbolicLink(linked, elsewhere);
        // A path that runs through a symbolic link under the root is refused. Checking operations
        // against the link's target folder as root also throws.
        Assert.Throws<IOException>(() => ProductInstallation.RequireNoReparse(Path.Combine(linked, "install.log"), root));
        Assert.Throws<IOException>(() => ProductInstallation.RequireNoReparse(operations, Path.Combine(root, "elsewhere")));
    }

    public void Dispose()
    {
        (ProductEngineDispatch.ProductEvidenceRoot, ProductEngineDispatch.ProductLedgerRoot) = saved;
        // Only IO errors are swallowed, so the folder may remain after a failed delete.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
