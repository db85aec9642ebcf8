/*
 * Four workspace text fields; ProfileName is zero and therefore the default.
 */
namespace NorreVio.Core.Application;

public enum WorkspaceTextField
{
	ProfileName,
	PageName,
	SlotLabel,
	VariantLabel
}
