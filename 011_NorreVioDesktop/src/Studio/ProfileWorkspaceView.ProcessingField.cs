using System.Windows.Controls;
using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>One Profile processing value: its text editor above its slider, as one group of the processing band.</summary>
    private void ProcessingField(IssueCopy label, string editorId, out Slider slider, string sliderId,
        double minimum, double maximum, WorkspaceNumberField field)
    {
        var group = new StackPanel();
        processingBand.Children.Add(group);
        processingGroups.Add(group);
        Editor(group, editorId, label);
        slider = Slider(group, sliderId, minimum, maximum, 0.1, field);
    }

    /// <summary>Submits a slider's concluded value as the Profile's pitch or speed.</summary>
    private Task Submit(WorkspaceNumberField field, double value)
    {
        if (ContextFor(Target(pageOnly: true)) is not { } context) return Task.CompletedTask;
        var number = StudioNumberText.Round((float)value);
        return model.ExecuteAuthoringAsync(context, session => session.SetWorkspaceNumber(context, field, number), $"Set {field}");
    }

    private sealed partial class ProcessingSliderHandlers
    {
        public ProfileWorkspaceView view = null!;
        public Slider slider = null!;
        public WorkspaceNumberField field;
        public Task focusSubmission = Task.CompletedTask;
        public float? focusNumericValue;
    }
}
