/*
 * Adapts the workspace view to its size and text scale, and turns list selections into the shared
 * selection state: `pageId`, `slotTarget`, `variantId` and `navigationIndependent`. `ApplyLayout`
 * picks breakpoints, places the regions, then calls the navigation and detail layouts. Each
 * selection handler bumps `selectionGeneration`, clears `pendingSelection` and cancels key capture
 * before refreshing. `RefreshAuthoringSelection` then rebinds the lists under the `rebinding` flag
 * so that the handlers ignore those programmatic changes. The file also holds navigation button
 * handlers and disposal.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using Loc = NorreVio.Localization.Wpf.Loc;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView:UserControl,IDisposable
{
 /// <summary>
 /// Selection goes only to the list that owns the current `slotTarget` location, and the other list
 /// is cleared. Pages has no selection in independent navigation.
 /// </summary>
 private void BindCollections()
 {
  Items(Pages,displayed?.Pages.AsEnumerable());
  Pages.SelectedItem=navigationIndependent?null:displayed?.Pages.FirstOrDefault(p=>p.Id==pageId);
  Items(Independent,displayed?.IndependentSlots.Select(s=>s.Slot));
  Independent.SelectedItem=slotTarget?.Location is IndependentLocation?SelectedSlot:null;
  // Shows the slots of the page `pageId`; the list is empty (null source) when no displayed page
  // matches.
  Items(Slots,displayed?.Pages.FirstOrDefault(p=>p.Id==pageId)?.Slots.AsEnumerable());
  Slots.SelectedItem=slotTarget?.Location is PageLocalLocation?SelectedSlot:null;
  BindRecordingVariants();
  RefreshBindingRows();
 }

 private static void Items<T>(ListBox list,IEnumerable<T>? items)
 {
  // The sequence is materialized once, so the comparison and the assignment use the same snapshot.
  var next=items?.ToArray();
  // Reassigning `ItemsSource` regenerates the item containers, so an element-wise equal source is
  // left alone. A null `next` always clears the list.
  if(list.ItemsSource is IEnumerable<T> current&&next!=null&&current.SequenceEqual(next))return;
  list.ItemsSource=next;
 }

 private void ApplyLayout(bool preserveFocusedRegion=true)
 {
  // Breakpoints: a height under 650 is compact, and a width of 800 or more puts the header actions
  // beside the identity.
  var compactHeight=ActualHeight<650;
  var horizontalFlow=ActualWidth>=800;
  Grid.SetColumn(ProfileHeaderActions,horizontalFlow?1:0);
  Grid.SetRow(ProfileHeaderActions,horizontalFlow?0:1);
  Grid.SetColumnSpan(ProfileHeaderActions,horizontalFlow?1:2);
  Grid.SetColumnSpan(ProfileIdentityGroup,horizontalFlow?1:2);
  ProfileHeaderActions.HorizontalAlignment=horizontalFlow?HorizontalAlignment.Right:HorizontalAlignment.Left;
  ProfileHeaderActions.Margin=new Thickness(0,horizontalFlow?0:10,0,0);
  // Example: a compact height with `textScale` 1.5 gives 30.
  Identity.FontSize=(compactHeight?20:26)*textScale;
  WorkspaceMode.FontSize=15*textScale;StateIcon.Width=StateIcon.Height=22;
  ProfileSummary.Visibility=Relationship.Visibility=HeaderCoverFrame.Visibility=compactHeight?Visibility.Collapsed:Visibility.Visible;
  ProfileStateSurface.Padding=new Thickness(compactHeight?8:12);
  foreach(var b in new[]{Activation,EditWorkspace,Deactivation,EditCover})
  {
   b.MinHeight=compactHeight?30:42;
   b.Padding=compactHeight?new Thickness(8,4,8,4):new Thickness(12,10,12,10);
  }
  renameNotice.Visibility=compactHeight?Visibility.Collapsed:Visibility.Visible;
  ApplyCoverSize();
  // Clamped at zero because `ActualWidth` can be 0 before the first layout pass.
  operationStatus.MaxWidth=Math.Max(0,ActualWidth-8);
  reorderAnnouncement.MaxWidth=Math.Max(0,ActualWidth-28);
  // Width 1000: 30% is 300, clamped to 300..520, and 42% is 420, so 300 is used. Width 600: the
  // clamp gives 300 but 42% is 252, so the cap wins.
  var compactCover=Math.Min(ActualWidth*.42,Math.Clamp(ActualWidth*.30,300,520));
  WorkspaceBody.ColumnDefinitions[2].Width=new GridLength(compactCover);
  var clusterWidth=Math.Max(0,ActualWidth-compactCover-12);
  // Example: width 1000 at scale 1 leaves 1000-300-12=688, which is under 720, so a single region
  // is shown.
  var singleRegion=clusterWidth<720*textScale||(ActualHeight<520&&textScale>1.25);
  DeckControls.Visibility=singleRegion?Visibility.Visible:Visibility.Collapsed;
  var arrangement=ChooseArrangement(singleRegion);
  var sideWidth=SideColumnWidth(arrangement);
  // The side column and its 12px gutter come out of the width left for the regions.
  if(sideWidth>0)clusterWidth=Math.Max(0,clusterWidth-sideWidth-12);
  SetArrangement(arrangement,sideWidth);
  var compactSelector=singleRegion||textScale>=1.5;
  // The header gets at most a quarter of the height, but never less than 100.
  HeaderScroll.MaxHeight=compactSelector?Math.Max(100,ActualHeight*.25):double.PositiveInfinity;
  HeaderScroll.VerticalScrollBarVisibility=compactSelector?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled;
  ApplyConfigurationLayout();
  var regions=new[]{NavigationRegion,SlotsRegion,DetailsRegion};
  if(singleRegion)
  {
   // When preserving, `deck` follows whichever region contains keyboard focus.
   if(preserveFocusedRegion&&Keyboard.FocusedElement is DependencyObject focused)
    for(var i=0;i<regions.Length;i++)if(regions[i].IsAncestorOf(focused))deck=i;
   // Only column 0 keeps space (one star). All three regions share it, and only the `deck` region
   // stays visible.
   for(var i=0;i<Regions.ColumnDefinitions.Count;i++)Regions.ColumnDefinitions[i].Width=new GridLength(i==0?1:0,i==0?GridUnitType.Star:GridUnitType.Pixel);
   for(var i=0;i<regions.Length;i++)
   {
    Grid.SetColumn(regions[i],0);
    regions[i].Visibility=i==deck?Visibility.Visible:Visibility.Collapsed;
   }
  }
  else
  {
   // Example: `clusterWidth` 1000 gives navigation 180 and slots 190. Regions sit at columns 0, 2
   // and 4 with 12px gutters, and details take the rest.
   Regions.ColumnDefinitions[0].Width=new GridLength(Math.Clamp(clusterWidth*.18,145,190));Regions.ColumnDefinitions[1].Width=new GridLength(12);
   Regions.ColumnDefinitions[2].Width=new GridLength(Math.Clamp(clusterWidth*.19,155,205));Regions.ColumnDefinitions[3].Width=new GridLength(12);
   Regions.ColumnDefinitions[4].Width=new GridLength(1,GridUnitType.Star);
   for(var i=0;i<regions.Length;i++){Grid.SetColumn(regions[i],i*2);regions[i].Visibility=Visibility.Visible;}
  }
  // These run after the region widths are set, because `ApplyDetailLayout` reads `DetailsRegion`
  // sizes.
  ApplyNavigationLayout(preserveFocusedRegion);
  ApplyDetailLayout();
 }

 private void ApplyDetailLayout()
 {
  var stackedControls=textScale>=1.5||ActualHeight<650;
  // Expansion is reset only when the stacked state flips, so a manual expand or collapse survives
  // later layouts. A wide layout stores the value instead of touching the expander.
  if(condensedSlotHeader!=stackedControls)
  {
   condensedSlotHeader=stackedControls;
   if(wideLayout)slotConfigurationExpanded=!stackedControls;
   else SlotConfiguration.IsExpanded=!stackedControls;
  }
  if(waveform!=null)
  {
   waveform.MinHeight=ActualHeight<650?80:160;
   waveform.Height=ActualHeight<650?100:180;
  }
  // Capped at 30% of the details height, within 70..110.
  DetailsHeaderScroll.MaxHeight=stackedControls?Math.Clamp(DetailsRegion.ActualHeight*.30,70,110):double.PositiveInfinity;
  DetailsHeaderScroll.VerticalScrollBarVisibility=stackedControls?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled;
  var variantArea=Math.Max(0,DetailsRegion.ActualWidth-DetailsRegion.Padding.Left-DetailsRegion.Padding.Right);
  // Example: a variant area of 800 at scale 1 is side-by-side, and the list column becomes
  // clamp(336, 238, 420) = 336.
  var sideBySide=!wideLayout&&variantArea>=536*textScale;
  VariantSplit.ColumnDefinitions[0].Width=sideBySide?new GridLength(Math.Clamp(variantArea*.42,238*textScale,420*textScale)):new GridLength(1,GridUnitType.Star);
  VariantSplit.ColumnDefinitions[1].Width=new GridLength(sideBySide?12:0);
  VariantSplit.ColumnDefinitions[2].Width=sideBySide?new GridLength(1,GridUnitType.Star):new GridLength(0);
  // When stacked and not wide, the list and the inspector split 2:3 around a 10px gap.
  VariantSplit.RowDefinitions[0].Height=new GridLength(sideBySide||wideLayout?1:2,GridUnitType.Star);
  VariantSplit.RowDefinitions[1].Height=new GridLength(sideBySide?0:wideLayout?12:10);
  VariantSplit.RowDefinitions[2].Height=sideBySide?new GridLength(0):wideLayout?GridLength.Auto:new GridLength(3,GridUnitType.Star);
  Grid.SetColumn(InspectorPane,sideBySide?2:0);Grid.SetRow(InspectorPane,sideBySide?0:2);
  ApplyVariantToolbar();
  // Falls back to index 0 when nothing is selected. Each row counts at least `32*textScale`.
  var selected=Variants.ItemContainerGenerator.ContainerFromIndex(Math.Max(0,Variants.SelectedIndex)) as ListBoxItem;
  var rowHeight=Math.Max(32*textScale,selected?.DesiredSize.Height??0);
  var variantHeight=VariantActions.DesiredSize.Height+2*rowHeight+4;
  var settingsHeight=(waveformTransportLines?.DesiredSize.Height??0)+8;
  // A missing waveform is counted as 100 high.
  var inspectorHeight=InspectorHeader.DesiredSize.Height+InspectorPane.Padding.Top+InspectorPane.Padding.Bottom+settingsHeight+(waveform?.Height??100)+4;
  if(wideLayout)
  {
   variantHeight=VariantActions.DesiredSize.Height+3*rowHeight+4;
   inspectorHeight=WideStripHeight();
   // With the recording surface shown, the row sizes itself and the inspector is measured at the
   // area width with unbounded height.
   VariantSplit.RowDefinitions[2].Height=RecordingSurface.Visibility==Visibility.Visible?GridLength.Auto:new GridLength(inspectorHeight);
   InspectorLayout.ColumnDefinitions[1].MinWidth=420*textScale;
   if(RecordingSurface.Visibility==Visibility.Visible)
   {
    InspectorPane.Measure(new Size(Math.Max(0,variantArea),double.PositiveInfinity));
    inspectorHeight=Math.Max(inspectorHeight,InspectorPane.DesiredSize.Height);
   }
  }
  // Side-by-side takes the taller column. Stacked sums both with the same gap (12 wide, 10
  // otherwise) as row 1.
  var naturalHeight=sideBySide?Math.Max(variantHeight,inspectorHeight):variantHeight+(wideLayout?12:10)+inspectorHeight;
  // The content is confined only once the scroll viewer has a measured height smaller than
  // `naturalHeight`. It is then fixed at that height, with minimum row heights, so the rows scroll
  // instead of shrinking. Otherwise the height is NaN, which means auto.
  var confineToViewport=DetailContentScroll.ActualHeight>0&&DetailContentScroll.ActualHeight<naturalHeight;
  DetailContentScroll.VerticalScrollBarVisibility=confineToViewport?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled;
  VariantSplit.Height=confineToViewport?naturalHeight:double.NaN;
  VariantSplit.RowDefinitions[0].MinHeight=confineToViewport?(sideBySide?naturalHeight:variantHeight):0;
  VariantSplit.RowDefinitions[2].MinHeight=confineToViewport&&!sideBySide?inspectorHeight:0;
  ApplyBottomHeight();
 }

 private void ApplyNavigationLayout(bool preserveFocus=true)
 {
  // A null `Workspace` disables moving, because null==false is false.
  if(moveSlot!=null)moveSlot.IsEnabled=SelectedSlot!=null&&model.Workspace?.IsReadOnly==false;
  Loc.BindValue(IndependentCollectionCount,TextBlock.TextProperty,ProfileText.Count("Card.Slots",displayed?.IndependentSlots.Length??0));
  RefreshBindingTabCount();
  // Border and item status are set only when `IndependentCollection` is not among
  // `availableCollections`. The background is always updated.
  if(!availableCollections.Contains(IndependentCollection))
  {
   IndependentCollection.SetResourceReference(Control.BorderBrushProperty,navigationIndependent?"Studio.Accent":"Studio.Border");
   Loc.BindValue(IndependentCollection,AutomationProperties.ItemStatusProperty,WorkspaceText.T(navigationIndependent?"CollectionSelected":"CollectionNotSelected"));
  }
  IndependentCollection.SetResourceReference(Control.BackgroundProperty,navigationIndependent?"Studio.Selected":"Studio.Raised");
  Independent.Visibility=IndependentActions.Visibility=navigationIndependent?Visibility.Visible:Visibility.Collapsed;
  Slots.Visibility=SlotActions.Visibility=navigationIndependent?Visibility.Collapsed:Visibility.Visible;
  // The count of the visible list decides whether the empty message shows.
  var count=navigationIndependent?Independent.Items.Count:Slots.Items.Count;
  Loc.BindValue(EmptyCollection,TextBlock.TextProperty,WorkspaceText.T(navigationIndependent?"EmptyIndependent":"EmptyPage"));
  EmptyCollection.Visibility=count==0?Visibility.Visible:Visibility.Collapsed;
 }

 private void PageChanged(object sender,SelectionChangedEventArgs e)
 {
  // Changes made while rebinding are programmatic and are ignored.
  if(rebinding||Pages.SelectedItem is not PageDocument page||displayed==null)return;
  // Re-selecting the current page in page navigation is ignored for multi-selection or
  // removal-only events.
  if(page.Id==pageId&&!navigationIndependent&&(Pages.SelectedItems.Count>1||e.AddedItems.Count==0))return;
  // Raising the generation makes pending restores and older deferred work drop their results.
  selectionGeneration++;pendingSelection=null;model.CancelBindingCapture();pageId=page.Id;variantId=null;navigationIndependent=false;
  // Targets the page's first slot, or none for an empty page.
  slotTarget=page.Slots.FirstOrDefault() is { } target?new SlotTarget(displayed.Id,new PageLocalLocation(page.Id),target.Id):null;
  SelectedOwnerChanged();model.SynchronizeWorkspacePage(page.Id);ShowBindingTabFor(WorkspaceBindingField.Position);
 }

 private void IndependentChanged(object sender,SelectionChangedEventArgs e)
 {
  if(rebinding||displayed==null||Independent.SelectedItem is not SlotDocument slot)return;
  // Multi-selection or removal-only events are ignored only when they still point at the current
  // independent slot.
  if(Independent.SelectedItems.Count>1||e.AddedItems.Count==0)
   if(slotTarget is { Location: IndependentLocation } target&&target.SlotId==slot.Id)return;
  selectionGeneration++;pendingSelection=null;model.CancelBindingCapture();slotTarget=new SlotTarget(displayed.Id,new IndependentLocation(),slot.Id);variantId=null;navigationIndependent=true;
  SelectedOwnerChanged();
 }

 private void SlotChanged(object sender,SelectionChangedEventArgs e)
 {
  if(rebinding||displayed==null||Slots.SelectedItem is not SlotDocument slot||pageId==null)return;
  if(Slots.SelectedItems.Count>1||e.AddedItems.Count==0)
   if(slotTarget is { Location: PageLocalLocation } target&&target.SlotId==slot.Id)return;
  selectionGeneration++;pendingSelection=null;model.CancelBindingCapture();slotTarget=new SlotTarget(displayed.Id,new PageLocalLocation(pageId.Value),slot.Id);variantId=null;navigationIndependent=false;
  SelectedOwnerChanged();
 }

 private void VariantChanged(object sender,SelectionChangedEventArgs e)
 {
  if(rebinding)return;
  if(Variants.SelectedItems.Count>1||e.AddedItems.Count==0)if(Variants.SelectedItem is VariantDocument variant&&variant.Id==variantId)return;
  // Remembers which generation selected a provisional recording row.
  selectionGeneration++;if(Variants.SelectedItem is ProvisionalRecordingRow)recordingSelectionGeneration=selectionGeneration;
  // A provisional row is not a `VariantDocument`, so `variantId` becomes null.
  pendingSelection=null;variantId=(Variants.SelectedItem as VariantDocument)?.Id;
  ProjectFields();RefreshStatus();
 }

 private void SelectedOwnerChanged()
 {
  variantId=SelectedSlot?.Variants.FirstOrDefault()?.Id;
  RefreshAuthoringSelection();
 }

 private void RefreshAuthoringSelection()
 {
  // Keeps `variantId` if the slot still has that variant; otherwise the first variant is used, or
  // null.
  if(SelectedSlot is not { } slot||!slot.Variants.Any(v=>v.Id==variantId))
   variantId=SelectedSlot?.Variants.FirstOrDefault()?.Id;
  // Suppresses the selection handlers that `BindCollections` triggers. `Refresh` runs only after
  // the flag is cleared.
  rebinding=true;
  try
  {
   BindCollections();ProjectFields();RefreshStatus();
  }
  finally{rebinding=false;}
  Refresh();
 }

 /// <summary>
 /// G9 round-trips a float. Example: 0.1f gives "0.100000001", with a comma in cultures that use
 /// one. Null gives "".
 /// </summary>
 private static string N(float? value)=>value?.ToString("G9",LocalizationService.Current.Culture)??"";
 /// <summary>
 /// Passes false so the layout keeps `deck` instead of following the old focused region.
 /// </summary>
 private void ShowDeck(int value,Control focus){deck=value;ApplyLayout(false);focus.Focus();}
 private void NavigationClick(object sender,RoutedEventArgs e)=>ShowDeck(0,IndependentCollection);
 private void NavigationPagesClick(object sender,RoutedEventArgs e){navigationIndependent=false;ApplyNavigationLayout(false);Pages.Focus();}
 private void NavigationIndependentClick(object sender,RoutedEventArgs e){navigationIndependent=true;ApplyNavigationLayout(false);Independent.Focus();}
 private void SlotsClick(object sender,RoutedEventArgs e)=>ShowDeck(1,navigationIndependent?Independent:Slots);
 private void DetailsClick(object sender,RoutedEventArgs e)=>ShowDeck(2,Variants);
 /// <summary>
 /// Buffers are dropped before leaving, then listeners learn of the back request.
 /// </summary>
 private void BackClick(object sender,RoutedEventArgs e){LoseInvalidBuffers();model.Navigate(StudioDestination.Profiles);BackRequested?.Invoke(this,EventArgs.Empty);}
 private void RetryClick(object sender,RoutedEventArgs e)=>LastAction=model.RetryWorkspaceAsync();
 private void AppearanceClick(object sender,RoutedEventArgs e)=>LastAction=model.RequestAppearanceEditorAsync();
 private void ActivationClick(object sender,RoutedEventArgs e)=>LastAction=model.RequestWorkspaceActivationAsync();
 private void DeactivationClick(object sender,RoutedEventArgs e)=>LastAction=model.RequestWorkspaceDeactivationAsync();
 private void EditWorkspaceClick(object sender,RoutedEventArgs e)=>LastAction=model.EditWorkspaceAsync();
 private void RetryDeactivateClick(object sender,RoutedEventArgs e)=>LastAction=model.RetryDeactivationAsync();
 private void RetrySaveClick(object sender,RoutedEventArgs e)=>Run(c=>s=>s.RetryWorkspaceSave(c),true,"Retry save",null,false,false);
 /// <summary>
 /// The `listening` flag makes sure `Changed` is unsubscribed at most once.
 /// </summary>
 private void Detach(){StopWaveformInspection();recordingPulse?.Stop();if(listening){model.Changed-=Changed;listening=false;}}
 /// <summary>
 /// Key capture is cancelled before detaching from model changes.
 /// </summary>
 public void Dispose(){DisposeVariantToolbarLocalization();DisposeReordering();model.CancelBindingCapture();Detach();}
}
