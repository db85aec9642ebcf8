/*
 * Names two variant publication branches: Selected, the default, and Local.
 */
namespace NorreVio.Core.Contracts;

public enum VariantPublicationBranch
{
    Selected,
    Local
}
