using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Immutable;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Client.Core.Diagnostics;
using NorreVio.Audio;
using NorreVio.Persistence;
using NorreVio.Overlay;
using NorreVio.Reporting.Contracts;
using NorreVio.Reporting.Client;
using NorreVio.Cover.Windows;
using NorreVio.Client.Core.Settings;
using NorreVio.Client.Core.Profiles;
using NorreVio.Client.Core.Shortcuts;
using NorreVio.Client.Core.Update;
using NorreVio.Client.Core.Test;
using NorreVio.Client.Core.Updates;

namespace NorreVio.Desktop.Studio;

public sealed record StudioCardRow(
    ProfilesCatalogView Owner,
    System.Collections.Generic.IReadOnlyList<StudioProfileCard> Cards);
