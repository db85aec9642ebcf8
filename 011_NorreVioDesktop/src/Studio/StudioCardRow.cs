/*
 * Pairs a catalog view with a read-only list of profile cards as one immutable positional record,
 * which can carry a group of cards together with the view they belong to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Immutable;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Audio;
using NorreVio.Persistence;
using NorreVio.Overlay;
using NorreVio.Reporting.Contracts;
using NorreVio.Reporting.Client;
using NorreVio.Cover.Windows;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Record equality compares Owner and Cards with their own Equals, so two rows built from separate
/// list instances holding the same cards usually compare unequal.
/// </summary>
public sealed record StudioCardRow(
    ProfilesCatalogView Owner,
    System.Collections.Generic.IReadOnlyList<StudioProfileCard> Cards);
