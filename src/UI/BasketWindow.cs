/*
 * Hosts the gallery window for stored captures, built entirely in code by Build: a sidebar, a
 * toolbar with search, a card grid on a ListBox, a preview inspector, a selection bar and a
 * footer. Refresh makes one card per store item for the current view (active or recently deleted)
 * into galleryCards. FilterCards then copies the matching cards into the list and reselects them
 * by id. SelectionChanged updates the preview and selection bar, and UpdateActions enables each
 * tracked control from its predicate. Long operations run through Work, which raises the busy flag
 * that every button, menu item and shortcut checks, and always ends with Refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SnapTray.Core;
using SnapTray.Native;
namespace SnapTray.UI;
public sealed partial class BasketWindow:Window{
 readonly AppController app;
 readonly ExportResultBar exportResult;
 /// <summary>
 /// Shows only the cards that pass the current filter. Extended mode gives Ctrl and Shift
 /// multi-select, and Build swaps its items panel for a WrapPanel so cards flow into a grid.
 /// </summary>
 readonly ListBox list=new(){SelectionMode=SelectionMode.Extended,BorderThickness=new Thickness(0),Background=Brushes.Transparent,Padding=new Thickness(0,0,6,0)};
 /// <summary>
 /// Holds every card from the last Refresh for the current view, filtered or not. list.Items holds
 /// a subset of these same instances, so FilterCards can re-add cards without rebuilding their
 /// content.
 /// </summary>
 readonly List<ListBoxItem> galleryCards=[];
 /// <summary>
 /// contentSearch widens matching to recognized text, but only after the feature check in its
 /// Checked handler passes. noResults replaces the empty-state panel when a search finds nothing.
 /// </summary>
 readonly TextBox search=new(){MinWidth=90,Padding=new Thickness(8,4,8,4),VerticalContentAlignment=VerticalAlignment.Center};readonly CheckBox contentSearch=new(){Content=L.T("搜索文字内容 · Pro"),Margin=new Thickness(0,5,0,0)};readonly TextBlock noResults=Theme.Text("没有匹配的截图",16);
 /// <summary>
 /// True only when the search box holds non-whitespace text. Reorder, clear-basket and purge are
 /// disabled then, because they act on the whole store rather than on the visible subset.
 /// </summary>
 bool Filtering=>!string.IsNullOrWhiteSpace(search.Text);
 /// <summary>
 /// detail shows the title and size of a single selection, status is the footer message line, and
 /// count shows the item count with disk usage as its tooltip.
 /// </summary>
 readonly Image preview=new(){Stretch=Stretch.Uniform,Margin=new Thickness(18)};readonly TextBlock detail=Theme.Text("",15,true),status=Theme.Text("",12),count=Theme.Text("",12);readonly TextBlock selectionCount=Theme.Text("",13,true);
 /// <summary>
 /// Each tracked control paired with its enable predicate. UpdateActions sets IsEnabled to !busy
 /// &amp;&amp; predicate for every entry.
 /// </summary>
 readonly List<(Control Control,Func<bool> Enabled)> actions=[];
 /// <summary>
 /// sidebarColumn switches between 188 and 76 in compact layout. previewColumn switches between 320
 /// and 0 depending on whether the preview is shown.
 /// </summary>
 readonly Grid contentRoot=new();readonly Grid body=new();readonly ColumnDefinition sidebarColumn=new(){Width=new GridLength(188)};readonly List<TextBlock> navigationLabels=[];readonly ColumnDefinition previewColumn=new(){Width=new GridLength(320)};readonly Border previewPanel=new(),selectionBar=new();
 readonly StackPanel empty=new(),previewEmpty=new();
 TextBlock? galleryHeading;Button? galleryNav,trashNav,clearBasket;
 /// <summary>
 /// trash selects the deleted-items view, and busy is set while Work runs. refreshing suppresses
 /// SelectionChanged while FilterCards rebuilds the list. down and downOnItem record the mouse
 /// press used for the drag threshold.
 /// </summary>
 bool trash,busy,refreshing,downOnItem;Point down;
 /// <summary>
 /// Paste reads the clipboard through this delegate, which defaults to NativeClipboard.ReadImages
 /// and can be replaced because it has an internal setter.
 /// </summary>
 internal Func<ClipboardImageData> ClipboardReader{get;set;}=NativeClipboard.ReadImages;
 /// <summary>
 /// While false, closing the window only hides it and posts a notice through the controller.
 /// </summary>
 public bool Exiting{get;set;}
 public bool IsBusy=>busy;
 /// <summary>
 /// The export result bar gets the settings, a callback that saves them under DataRoot, and an
 /// error callback that writes to the status line. Build must run before the handlers and the first
 /// Refresh, which use controls it creates.
 /// </summary>
 public BasketWindow(AppController app){this.app=app;Title="Valdenia · "+L.T("截图箱");Width=1280;Height=820;MinWidth=760;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterScreen;exportResult=new(app.Settings,()=>app.Settings.Save(app.DataRoot),ex=>Notify(ex.Message));Build();AllowDrop=true;Drop+=ImportDrop;
  // Selection events raised while FilterCards rebuilds the list are ignored; FilterCards calls
  // SelectionChanged once at its end instead.
  list.SelectionChanged+=(_,_)=>{if(!refreshing)SelectionChanged();};list.MouseDoubleClick+=(_,_)=>Edit();
  // Records whether the press landed on a card, so a drag started on empty space or on the
  // scrollbar never starts a file drag.
  list.PreviewMouseLeftButtonDown+=(_,e)=>{down=e.GetPosition(list);downOnItem=list.InputHitTest(down) is DependencyObject source&&ItemsControl.ContainerFromElement(list,source) is ListBoxItem;};
  list.ToolTip=L.T("拖动图片可排序，也可拖到文件夹。");list.MouseMove+=(_,e)=>{
   // A drag begins once the pointer has moved more than 12 units from the press with a card
   // selected. Resetting downOnItem makes one press start at most one drag. The data carries
   // copy-snapshot file paths for outside drop targets, plus the selected ids under a custom
   // format.
   if(!busy&&!trash&&downOnItem&&e.LeftButton==MouseButtonState.Pressed&&(e.GetPosition(list)-down).Length>12&&Selected().Count>0){downOnItem=false;try{DataObject data=new(DataFormats.FileDrop,app.Store.CreateCopySnapshot(Selected()));data.SetData("SnapTray.Selection",Selected().Select(i=>i.Id).ToArray());DragDrop.DoDragDrop(list,data,DragDropEffects.Copy|DragDropEffects.Move);}catch(Exception ex){Theme.Error(this,ex);}}
  };Closing+=(_,e)=>{if(!Exiting){e.Cancel=true;Hide();app.Notify(L.T("截图箱已收起，快捷键仍可使用。"));}};
  // Shortcuts are ignored while busy or while a text box has focus, so Ctrl+A, Ctrl+C and Delete
  // keep their text meaning in the search field.
  PreviewKeyDown+=(_,e)=>{if(busy||Keyboard.FocusedElement is TextBoxBase)return;
   // Modifiers must equal exactly Control, so Ctrl+Shift+A or Ctrl+Shift+C fall through unhandled.
   if(e.Key==Key.A&&Keyboard.Modifiers==ModifierKeys.Control){list.SelectAll();e.Handled=true;}else if(e.Key==Key.C&&Keyboard.Modifiers==ModifierKeys.Control){Copy();e.Handled=true;}
   else if(e.Key==Key.Delete){Delete();e.Handled=true;}};
  InputBindings.Add(new KeyBinding(ApplicationCommands.Paste,new KeyGesture(Key.V,ModifierKeys.Control)));
  // Ctrl+V runs Paste through a command. CanExecute is false while busy or while a text box has
  // focus, which leaves text pasting in those boxes alone.
  CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste,(_,e)=>{Paste();e.Handled=true;},(_,e)=>{e.CanExecute=!busy&&Keyboard.FocusedElement is not TextBoxBase;e.Handled=true;}));
  // Builds the initial cards for the active view.
  Refresh();}
 /// <summary>
 /// Enable predicates shared by buttons and menus. ActiveSelection and Single are false in the
 /// deleted view, so editing actions never apply to deleted items.
 /// </summary>
 bool HasSelection()=>Selected().Count>0;bool ActiveSelection()=>!trash&&HasSelection();bool Single()=>!trash&&Selected().Count==1;
 void Track(Control c,Func<bool>? enabled=null){actions.Add((c,enabled??(()=>true)));}
 /// <summary>
 /// The click is dropped while busy even if the control has not yet been disabled. The control is
 /// registered with its predicate, or with an always-true one when none is given.
 /// </summary>
 Button Command(string label,string icon,Action run,string id,bool primary=false,Func<bool>? enabled=null){var b=Theme.Button(label,()=>
   {if(!busy)run();},id,primary);b.Content=Theme.ButtonContent(label,icon);Track(b,enabled);return b;}
 Button Small(string label,string icon,Action run,string id,Func<bool>? enabled=null){
  var b=Theme.IconButton(label,icon,()=>
   {if(!busy)run();},id);b.Background=Brushes.Transparent;b.BorderBrush=Brushes.Transparent;Track(b,enabled);return b;}
 MenuItem Menu(ContextMenu menu,string label,Action run,string id,string? icon=null,Func<bool>? enabled=null){MenuItem item=new(){Header=L.T(label)};if(icon!=null)item.Icon=Icons.Make(icon,15);
  System.Windows.Automation.AutomationProperties.SetAutomationId(item,id);System.Windows.Automation.AutomationProperties.SetName(item,L.T(label));
  item.Click+=(_,_)=>
   {if(!busy)run();};Track(item,enabled);menu.Items.Add(item);return item;}
 /// <summary>
 /// b is captured before it is assigned. The lambda reads it only on click, after assignment, hence
 /// the null-forgiving b!.
 /// </summary>
 Button Dropdown(string label,string icon,string id,bool iconOnly=false){Button? b=null;
  b=iconOnly?Small(label,icon,()=>OpenMenu(b!),id):Command(label,icon,()=>OpenMenu(b!),id);
  // Every dropdown gets its own context menu, placed under the button; callers fill it with Menu.
  if(!iconOnly)b.Content=Theme.ButtonContent(label,icon,true);b.ContextMenu=new(){PlacementTarget=b,Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom,HorizontalOffset=-6,VerticalOffset=2};
  return b;}
 /// <summary>
 /// OpenMenu refreshes the enable states first, because UpdateActions otherwise runs only on
 /// selection changes and around Work. The settings callback reapplies hotkeys, syncs the export
 /// preference and resets the title. ClearCache is handed in so the settings window can trigger it.
 /// </summary>
 void OpenMenu(Button b){UpdateActions();b.ContextMenu!.IsOpen=true;}void ShowSettings(){new SettingsWindow(app.Settings,app.DataRoot,()=>{app.ApplyHotkeys();exportResult.SyncPreference();Title="Valdenia · "+L.T("截图箱");Notify(L.T("设置已保存。重启程序后应用全部语言设置。"));},ClearCache){Owner=this}.ShowDialog();}
 /// <summary>
 /// Unselecting before Refresh gives Refresh an empty id set, so no selection carries across views.
 /// </summary>
 void Browse(bool deleted){trash=deleted;list.UnselectAll();Refresh();}
 /// <summary>
 /// Sidebar buttons add their label to navigationLabels so compact layout can hide it. They are
 /// tracked without a predicate, so they are disabled only while busy.
 /// </summary>
 Button Navigation(string label,string icon,Action run,string id){var b=Theme.Button(label,()=>
   {if(!busy)run();},id);b.Background=Brushes.Transparent;b.BorderBrush=Brushes.Transparent;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;
  b.Padding=new Thickness(9,8,9,8);b.Margin=new Thickness(0,3,0,3);b.ToolTip=L.T(label);Grid content=new();content.ColumnDefinitions.Add(new(){Width=GridLength.Auto});content.ColumnDefinitions.Add(new());
  Border iconBadge=new(){Width=27,Height=27,CornerRadius=new(7),Background=Brushes.Transparent,Child=new ContentControl{Content=Icons.Make(icon,19),HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center}};content.Children.Add(iconBadge);
  var text=Theme.Text(label,13);text.Margin=new(10,0,0,0);text.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(text,1);content.Children.Add(text);navigationLabels.Add(text);b.Content=content;Track(b);return b;
 }
 /// <summary>
 /// Rows of contentRoot are, in order: header bar, toolbar, card body (star height), selection bar,
 /// footer.
 /// </summary>
 void Build(){var shell=new Grid{Background=Theme.Canvas};shell.ColumnDefinitions.Add(sidebarColumn);shell.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});Content=shell;
  var nav=new DockPanel{Margin=new Thickness(12,20,12,16)};var sidebar=new Border{Background=Theme.Sidebar,BorderBrush=Theme.Brush("#F8FFFFFF"),BorderThickness=new(0,0,1,0),Child=nav};shell.Children.Add(sidebar);
  var actionsPanel=new StackPanel();DockPanel.SetDock(actionsPanel,Dock.Bottom);nav.Children.Add(actionsPanel);
  actionsPanel.Children.Add(Navigation("设置","settings",ShowSettings,"Settings"));
  actionsPanel.Children.Add(Navigation("Valdenia Pro","pdf",()=>app.ShowPro(this),"ValdeniaPro"));
  var applicationMenu=Dropdown("更多操作","more","AppMenu");applicationMenu.Background=Brushes.Transparent;applicationMenu.BorderBrush=Brushes.Transparent;applicationMenu.HorizontalContentAlignment=HorizontalAlignment.Stretch;
  var applicationMenuContent=new Grid();applicationMenuContent.ColumnDefinitions.Add(new(){Width=GridLength.Auto});applicationMenuContent.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});applicationMenuContent.RowDefinitions.Add(new(){Height=GridLength.Auto});applicationMenuContent.RowDefinitions.Add(new(){Height=GridLength.Auto});
  var appMenuIcon=Icons.Make("more",18);appMenuIcon.VerticalAlignment=VerticalAlignment.Center;applicationMenuContent.Children.Add(appMenuIcon);
  var appMenuLabel=Theme.Text("更多操作",13);appMenuLabel.Margin=new Thickness(8,0,0,0);appMenuLabel.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(appMenuLabel,1);applicationMenuContent.Children.Add(appMenuLabel);applicationMenu.Content=applicationMenuContent;
  // The application menu holds a single Exit item that calls app.Exit.
  Menu(applicationMenu.ContextMenu!,"退出",app.Exit,"Exit","close");actionsPanel.Children.Add(applicationMenu);
  var gallery=new StackPanel();nav.Children.Add(gallery);
  var brand=new Grid{Margin=new Thickness(6,0,0,28)};
  brand.ColumnDefinitions.Add(new(){Width=GridLength.Auto});brand.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});gallery.Children.Add(brand);
  var icon=new Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Valdenia;component/Assets/Valdenia-32.png")),Width=32,Height=32};System.Windows.Automation.AutomationProperties.SetAutomationId(icon,"ValdeniaBrandIcon");brand.Children.Add(icon);
  var title=Theme.Text("Valdenia",16,true);title.VerticalAlignment=VerticalAlignment.Center;title.Margin=new Thickness(10,0,0,0);Grid.SetColumn(title,1);brand.Children.Add(title);navigationLabels.Add(title);
  galleryNav=Navigation("截图箱","image",()=>Browse(false),"BrowseCaptures");gallery.Children.Add(galleryNav);
  trashNav=Navigation("最近删除","trash",()=>Browse(true),"BrowseTrash");gallery.Children.Add(trashNav);
  contentRoot.Margin=new Thickness(26,22,26,16);Grid.SetColumn(contentRoot,1);shell.Children.Add(contentRoot);
  contentRoot.RowDefinitions.Add(new(){Height=GridLength.Auto});contentRoot.RowDefinitions.Add(new(){Height=GridLength.Auto});
  contentRoot.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});contentRoot.RowDefinitions.Add(new(){Height=GridLength.Auto});contentRoot.RowDefinitions.Add(new(){Height=GridLength.Auto});
  var bar=new Grid{Margin=new Thickness(0,0,0,10)};bar.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});bar.ColumnDefinitions.Add(new(){Width=GridLength.Auto});contentRoot.Children.Add(bar);
  var heading=new StackPanel{VerticalAlignment=VerticalAlignment.Center};galleryHeading=Theme.Text("截图箱",22,true);heading.Children.Add(galleryHeading);bar.Children.Add(heading);
  var barActions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};Grid.SetColumn(barActions,1);bar.Children.Add(barActions);
  // One dropdown offers both file import and clipboard paste; the Ctrl+V text is only a display
  // hint.
  var import=Dropdown("导入图片","import","ImportMenu");Menu(import.ContextMenu!,"导入图片",Import,"Import","import");Menu(import.ContextMenu!,"粘贴图片",Paste,"Paste","copy").InputGestureText="Ctrl+V";barActions.Children.Add(import);
  // The primary capture button starts a region capture, and its tooltip shows the configured
  // capture hotkey.
  var capture=Command("区域截图","capture",()=>app.Capture("region"),"CaptureRegion",true);capture.ToolTip=app.Settings.CaptureKey;barActions.Children.Add(capture);
  var modes=Dropdown("截图方式","chevron-down","CaptureModes",true);modes.Background=Theme.Primary;modes.Foreground=Brushes.White;modes.BorderBrush=Theme.Blue;barActions.Children.Add(modes);
  // Each mode item passes a mode string straight to app.Capture.
  Menu(modes.ContextMenu!,"窗口截图",()=>app.Capture("window"),"CaptureWindow","rectangle");Menu(modes.ContextMenu!,"当前屏幕",()=>app.Capture("full"),"CaptureFull","image");Menu(modes.ContextMenu!,"所有屏幕",()=>app.Capture("desktop"),"CaptureDesktop","grid");
  Menu(modes.ContextMenu!,"长截图",()=>app.Capture("scroll"),"CaptureScroll","import");Menu(modes.ContextMenu!,"取色",()=>app.Capture("color"),"CaptureColor","palette");Menu(modes.ContextMenu!,"再次截取上次区域",()=>app.Capture("repeat"),"RepeatRegion","capture");
  var toolbar=new Grid{Margin=new Thickness(2,0,0,10)};toolbar.ColumnDefinitions.Add(new(){Width=GridLength.Auto});toolbar.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});Grid.SetRow(toolbar,1);contentRoot.Children.Add(toolbar);
  var summary=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,8,0)};toolbar.Children.Add(summary);
  summary.Children.Add(count);
  DockPanel query=new(){Width=158,HorizontalAlignment=HorizontalAlignment.Left};
  // The placeholder shares a grid cell with the search box. IsHitTestVisible=false lets clicks
  // pass through to the TextBox underneath.
  TextBlock placeholder=new(){Text=L.T("搜索截图"),Foreground=Theme.Muted,Margin=new(9,0,3,0),VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false,TextTrimming=TextTrimming.CharacterEllipsis};
  Button clearQuery=Theme.IconButton("清除搜索","close",()=>search.Clear(),"ClearSearch");DockPanel.SetDock(clearQuery,Dock.Right);query.Children.Add(clearQuery);
  System.Windows.Automation.AutomationProperties.SetAutomationId(search,"BasketSearch");System.Windows.Automation.AutomationProperties.SetName(search,L.T("按名称或日期搜索"));search.ToolTip=L.T("按名称或日期搜索");clearQuery.Visibility=Visibility.Collapsed;
  var entry=new Grid();entry.Children.Add(search);entry.Children.Add(placeholder);query.Children.Add(entry);summary.Children.Add(query);
  System.Windows.Automation.AutomationProperties.SetAutomationId(contentSearch,"SearchOcrContent");summary.Children.Add(contentSearch);
  // If the feature check refuses, the box is unchecked again, which fires Unchecked and refilters.
  // Both handlers pass the current selected ids so the selection survives refiltering.
  contentSearch.Checked+=(_,_)=>{if(!app.EnsureFeature("ocrSearch",this)){contentSearch.IsChecked=false;return;}FilterCards(Selected().Select(item=>item.Id).ToHashSet());};contentSearch.Unchecked+=(_,_)=>FilterCards(Selected().Select(item=>item.Id).ToHashSet());
  // Every keystroke refilters while keeping the selected ids.
  search.TextChanged+=(_,_)=>{clearQuery.Visibility=search.Text.Length==0?Visibility.Collapsed:Visibility.Visible;placeholder.Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;FilterCards(Selected().Select(item=>item.Id).ToHashSet());};
  search.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){search.Clear();e.Handled=true;}};
  var selectionMenu=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};Grid.SetColumn(selectionMenu,1);toolbar.Children.Add(selectionMenu);
  selectionMenu.Children.Add(Command("全选","check",list.SelectAll,"SelectAll",false,()=>list.Items.Count>0));
  selectionMenu.Children.Add(Command("取消选择","close",list.UnselectAll,"ClearSelection",false,HasSelection));
  // The confirmation is passed as a Func so ClearBasket asks only after its own guards pass and
  // active items exist.
  clearBasket=Command("清空截图箱","trash",()=>ClearBasket(()=>Theme.Confirm(this,"清空截图箱？全部截图将移到最近删除，可恢复。")),"ClearBasket",false,()=>!Filtering&&!trash&&list.Items.Count>0);
  clearBasket.Foreground=Theme.Brush("#AE4D54");selectionMenu.Children.Add(clearBasket);
  count.Foreground=Theme.Muted;count.Margin=new(0,0,12,0);count.VerticalAlignment=VerticalAlignment.Center;
  body.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});body.ColumnDefinitions.Add(previewColumn);Grid.SetRow(body,2);contentRoot.Children.Add(body);
  body.Background=Brushes.Transparent;body.ContextMenu=new();System.Windows.Automation.AutomationProperties.SetAutomationId(body,"GalleryPasteArea");
  Menu(body.ContextMenu,"粘贴图片",Paste,"ContextPaste","copy").InputGestureText="Ctrl+V";Menu(body.ContextMenu,"导入图片",Import,"ContextImport","import");body.ContextMenu.Opened+=(_,_)=>UpdateActions();
  var gallerySurface=new Grid();body.Children.Add(gallerySurface);
  System.Windows.Automation.AutomationProperties.SetAutomationId(list,"CaptureList");
  list.ItemsPanel=new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
  // Cards are resized on every list size change to keep the column count in step with the width.
  ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(list,ScrollBarVisibility.Auto);list.SizeChanged+=(_,_)=>ResizeCards();gallerySurface.Children.Add(list);
  empty.HorizontalAlignment=HorizontalAlignment.Center;empty.VerticalAlignment=VerticalAlignment.Center;empty.MaxWidth=360;
  empty.Children.Add(new ContentControl{Content=Icons.Make("image",42),Foreground=Theme.Brush("#A1AEC4"),HorizontalContentAlignment=HorizontalAlignment.Center,Margin=new(0,0,0,18)});
  var emptyTitle=Theme.Text("截图，先收好，再一起用。",18,true);emptyTitle.TextAlignment=TextAlignment.Center;empty.Children.Add(emptyTitle);
  var emptyText=Theme.Text("从截图开始，或将图片拖到这里。",13);emptyText.TextAlignment=TextAlignment.Center;emptyText.Foreground=Theme.Muted;emptyText.Margin=new Thickness(0,6,0,18);empty.Children.Add(emptyText);
  // The empty-state card repeats the configured capture hotkey.
  var shortcuts=Theme.Text(app.Settings.CaptureKey,12);shortcuts.TextAlignment=TextAlignment.Center;empty.Children.Add(Theme.Card(shortcuts,8.0));
  gallerySurface.Children.Add(empty);
  noResults.HorizontalAlignment=HorizontalAlignment.Center;noResults.VerticalAlignment=VerticalAlignment.Center;noResults.Visibility=Visibility.Collapsed;gallerySurface.Children.Add(noResults);
  previewPanel.Background=Theme.Glass;previewPanel.BorderBrush=Theme.Line;previewPanel.BorderThickness=new Thickness(1);previewPanel.CornerRadius=new CornerRadius(12);previewPanel.Margin=new Thickness(20,0,0,0);System.Windows.Automation.AutomationProperties.SetAutomationId(previewPanel,"PreviewPanel");Grid.SetColumn(previewPanel,1);body.Children.Add(previewPanel);
  var inspector=new Grid();inspector.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});inspector.RowDefinitions.Add(new(){Height=GridLength.Auto});inspector.RowDefinitions.Add(new(){Height=GridLength.Auto});previewPanel.Child=inspector;
  var previewHost=new Grid{Background=Theme.Brush("#F0F2F5"),Margin=new Thickness(12)};inspector.Children.Add(previewHost);previewHost.Children.Add(preview);
  previewEmpty.HorizontalAlignment=HorizontalAlignment.Center;previewEmpty.VerticalAlignment=VerticalAlignment.Center;previewEmpty.Margin=new Thickness(20);var previewText=Theme.Text("选择截图以预览；Ctrl 或 Shift 可多选。",13);previewText.TextAlignment=TextAlignment.Center;previewText.Foreground=Theme.Muted;previewEmpty.Children.Add(previewText);previewHost.Children.Add(previewEmpty);
  detail.Margin=new Thickness(20,2,20,10);Grid.SetRow(detail,1);inspector.Children.Add(detail);
  WrapPanel actionsBar=new(){Margin=new Thickness(14,0,14,16)};Grid.SetRow(actionsBar,2);inspector.Children.Add(actionsBar);
  actionsBar.Children.Add(Command("编辑","pen",Edit,"EditSelected",false,Single));
  actionsBar.Children.Add(Small("贴图","pin",Pin,"PinSelected",ActiveSelection));
  actionsBar.Children.Add(Small("文字","ocr",()=>Tools("ocr"),"OcrSelected",Single));
  var editMenu=Dropdown("更多操作","more","EditMenu",true);AddEditingMenu(editMenu.ContextMenu!);actionsBar.Children.Add(editMenu);
  DockPanel selectionContent=new(){LastChildFill=true};selectionBar.Child=selectionContent;selectionBar.Effect=Theme.SoftShadow();
  // The selection bar sits in row 3 and is shown only while something is selected.
  selectionBar.Background=Theme.Glass;selectionBar.BorderBrush=Theme.Line;selectionBar.BorderThickness=new Thickness(1);selectionBar.CornerRadius=new CornerRadius(12);selectionBar.Padding=new Thickness(12,8,8,8);selectionBar.Margin=new Thickness(0,14,0,0);Grid.SetRow(selectionBar,3);contentRoot.Children.Add(selectionBar);
  selectionCount.VerticalAlignment=VerticalAlignment.Center;selectionCount.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(selectionCount,Dock.Left);selectionContent.Children.Add(selectionCount);
  WrapPanel rightActions=new(){HorizontalAlignment=HorizontalAlignment.Right};selectionContent.Children.Add(rightActions);
  var copy=Command("复制","copy",Copy,"CopySelected",true,ActiveSelection);rightActions.Children.Add(copy);
  var collage=Command("拼图","grid",Collage,"Collage",false,ActiveSelection);rightActions.Children.Add(collage);
  var export=Dropdown("导出","export","ExportMenu");Menu(export.ContextMenu!,"保存图片",()=>Export("png"),"ExportPng","image",ActiveSelection);Menu(export.ContextMenu!,"JPEG",()=>Export("jpeg"),"ExportJpeg",null,ActiveSelection);Menu(export.ContextMenu!,"标准 PDF · 免费",()=>Export("pdf"),"ExportPdf",null,ActiveSelection);Menu(export.ContextMenu!,"高级 PDF · Pro",()=>Export("pdf-pro"),"ExportPdfPro",null,ActiveSelection);Menu(export.ContextMenu!,"ZIP",()=>Export("zip"),"ExportZip",null,ActiveSelection);rightActions.Children.Add(export);
  var delete=Command("删除","trash",Delete,"Delete",false,ActiveSelection);rightActions.Children.Add(delete);
  var restore=Command("恢复","undo",Restore,"Restore",false,()=>trash&&HasSelection());rightActions.Children.Add(restore);
  var purge=Small("清空最近删除","trash",Purge,"Purge",()=>!Filtering&&trash&&list.Items.Count>0);rightActions.Children.Add(purge);
  var more=Dropdown("更多操作","more","SelectionMenu",true);AddEditingMenu(more.ContextMenu!,"Batch");more.ContextMenu!.Items.Add(new Separator());
  Menu(more.ContextMenu!,"复制文件",()=>Copy(true),"CopyFiles","copy",ActiveSelection);
  Menu(more.ContextMenu!,"上移",()=>Move(-1),"MoveUp","chevron-up",()=>!Filtering&&ActiveSelection());Menu(more.ContextMenu!,"下移",()=>Move(1),"MoveDown","chevron-down",()=>!Filtering&&ActiveSelection());
  rightActions.Children.Add(more);
  // The Tag stores an action that SelectionChanged invokes. In the deleted view it shows only
  // Restore and Purge; otherwise it shows copy, collage, export, delete and the more menu.
  selectionBar.Tag=(Action)(()=>{delete.Visibility=more.Visibility=trash?Visibility.Collapsed:Visibility.Visible;export.Visibility=collage.Visibility=copy.Visibility=trash?Visibility.Collapsed:Visibility.Visible;restore.Visibility=purge.Visibility=trash?Visibility.Visible:Visibility.Collapsed;});
  var footer=new StackPanel();Grid.SetRow(footer,4);contentRoot.Children.Add(footer);footer.Children.Add(exportResult);
  ScrollViewer statusScroll=new(){Content=status,MaxHeight=96,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(2,4,2,0)};status.Foreground=Theme.Muted;footer.Children.Add(statusScroll);
  // Below 980 units of width the sidebar shrinks to 76 and loses its labels. The app-menu label
  // moves under its icon into row 1, and label and icon span both columns.
  shell.SizeChanged+=(_,_)=>{bool compact=shell.ActualWidth<980;sidebarColumn.Width=new(compact?76:188);foreach(var label in navigationLabels)label.Visibility=compact?Visibility.Collapsed:Visibility.Visible;applicationMenu.Padding=compact?new(2,7,2,7):new(12,7,12,7);Grid.SetColumn(appMenuLabel,compact?0:1);Grid.SetRow(appMenuLabel,compact?1:0);Grid.SetColumnSpan(appMenuLabel,compact?2:1);Grid.SetColumnSpan(appMenuIcon,compact?2:1);appMenuIcon.HorizontalAlignment=compact?HorizontalAlignment.Center:HorizontalAlignment.Left;appMenuLabel.Margin=compact?new Thickness(0,3,0,0):new Thickness(8,0,0,0);appMenuLabel.TextAlignment=compact?TextAlignment.Center:TextAlignment.Left;};
  contentRoot.SizeChanged+=(_,_)=>ResponsiveLayout();ResponsiveLayout();}
 /// <summary>
 /// Used for both the inspector menu and the selection-bar menu. The prefix keeps their automation
 /// ids distinct.
 /// </summary>
 void AddEditingMenu(ContextMenu menu,string prefix=""){Menu(menu,"编辑",Edit,prefix+"MenuEdit","pen",Single);Menu(menu,"贴图",Pin,prefix+"MenuPin","pin",ActiveSelection);Menu(menu,"文字",()=>Tools("ocr"),prefix+"MenuOcr","ocr",Single);Menu(menu,"表格",()=>Tools("table"),prefix+"MenuTable","table",Single);Menu(menu,"翻译",()=>Tools("translate"),prefix+"MenuTranslate",null,Single);menu.Items.Add(new Separator());Menu(menu,"重命名",Rename,prefix+"Rename",null,Single);Menu(menu,"恢复原图",RestoreOriginal,prefix+"RestoreOriginal","reset",Single);Menu(menu,"在文件夹中显示",ShowFiles,prefix+"ShowFiles","folder",ActiveSelection);}
 /// <summary>
 /// The preview column appears only when the content area is at least 990 wide and exactly one card
 /// is selected. Otherwise its width is 0 and the cards take the space.
 /// </summary>
 void ResponsiveLayout(){bool showPreview=contentRoot.ActualWidth>=990&&Selected().Count==1;previewPanel.Visibility=showPreview?Visibility.Visible:Visibility.Collapsed;previewColumn.Width=showPreview?new GridLength(320):new GridLength(0);ResizeCards();}
 /// <summary>
 /// Example: with a list width of 1000 and a scrollbar width of 17, available is 959, columns is
 /// 959/258 = 3, and each card is 959/3 − 12 ≈ 307.7 wide. Available never drops below 180, and
 /// width never drops below 166.
 /// </summary>
 void ResizeCards(){double available=Math.Max(180,list.ActualWidth-SystemParameters.VerticalScrollBarWidth-24);int columns=Math.Max(1,(int)(available/258));double width=Math.Max(166,(available/columns)-12);foreach(var item in list.Items.Cast<ListBoxItem>())item.Width=width;}
 /// <summary>
 /// Returns selected cards in list order. Only cards currently in the list count, so filtered-out
 /// items are never acted on.
 /// </summary>
 public List<CaptureItem> Selected()=>list.Items.Cast<ListBoxItem>().Where(i=>i.IsSelected).Select(i=>(CaptureItem)i.Tag).ToList();
 /// <summary>
 /// An empty query matches everything. Otherwise the title is compared case-insensitively in the
 /// current culture, then the local creation date as invariant yyyy-MM-dd (ordinal, so a partial
 /// year and month matches a whole month), then the culture's short date. Recognized text is tried
 /// last, only when includeOcr is set and the text is non-null.
 /// </summary>
 internal static bool Matches(CaptureItem item,string query,bool includeOcr=false){if(query.Length==0)return true;var created=item.CreatedUtc.ToLocalTime();if(item.Title.Contains(query,StringComparison.CurrentCultureIgnoreCase)||created.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture).Contains(query,StringComparison.Ordinal)||created.ToShortDateString().Contains(query,StringComparison.CurrentCultureIgnoreCase))return true;return includeOcr&&(item.RecognizedText?.Contains(query,StringComparison.CurrentCultureIgnoreCase)??false);}
 void FilterCards(HashSet<string> selectedIds){
  // OCR matching also requires License.CheckAccess at filter time, not only the checkbox state.
  string query=search.Text.Trim();bool includeOcr=contentSearch.IsChecked==true&&app.License.CheckAccess();
  // The existing card objects are reused. The finally block resets refreshing even if adding
  // fails, so selection events are not left suppressed.
  refreshing=true;try{list.Items.Clear();foreach(var card in galleryCards){CaptureItem item=(CaptureItem)card.Tag;if(!Matches(item,query,includeOcr))continue;list.Items.Add(card);card.IsSelected=selectedIds.Contains(item.Id);}
  }finally{refreshing=false;}
  // Cards added by Refresh still have the default width of 200, so ResizeCards runs here before
  // the single SelectionChanged.
  UpdateResultCount();ResizeCards();SelectionChanged();
 }
 void UpdateResultCount(){
  // The label is chosen in order: filtering first, then the deleted view, then the staged count.
  count.Text=L.T(Filtering?"匹配截图":trash?"最近删除":"已暂存")+"  "+list.Items.Count;
  // The empty-state panel shows only with no items and no filter; noResults shows only when a
  // filter matches nothing.
  empty.Visibility=list.Items.Count==0&&!Filtering?Visibility.Visible:Visibility.Collapsed;noResults.Visibility=list.Items.Count==0&&Filtering?Visibility.Visible:Visibility.Collapsed;
 }
 /// <summary>
 /// Keeps the current selection by id. A selectId replaces it with that one id, which is how new,
 /// edited or renamed items get selected.
 /// </summary>
 public void Refresh(string? selectId=null){var selected=Selected().Select(x=>x.Id).ToHashSet();if(selectId!=null){selected.Clear();selected.Add(selectId);}
  galleryCards.Clear();
  // The view decides the source: the deleted view takes items with DeletedUtc set, the active view
  // those without.
  foreach(var item in app.Store.Items.Where(i=>trash?i.DeletedUtc.HasValue:!i.DeletedUtc.HasValue)){Grid panel=new();panel.RowDefinitions.Add(new(){Height=new GridLength(154)});panel.RowDefinitions.Add(new(){Height=GridLength.Auto});panel.RowDefinitions.Add(new(){Height=GridLength.Auto});
   // A thumbnail that fails to load leaves an empty image with a tooltip instead of aborting the
   // whole refresh.
   Image image=new(){Stretch=Stretch.Uniform,Margin=new Thickness(4)};try{image.Source=app.Store.Thumbnail(item);}catch{image.ToolTip=L.T("无法读取图片");}
   panel.Children.Add(new Border{Background=Theme.Brush("#EFF3F6"),CornerRadius=new(5),Child=image});
   var title=new TextBlock{Text=item.Title,TextTrimming=TextTrimming.CharacterEllipsis,FontSize=13,FontWeight=FontWeights.Normal,Margin=new Thickness(2,10,2,4),ToolTip=item.Title};Grid.SetRow(title,1);panel.Children.Add(title);
   TextBlock meta=new(){Text=$"{item.Width} × {item.Height}  ·  {item.CreatedUtc.ToLocalTime():MM-dd HH:mm}",Foreground=Theme.Muted,FontSize=12,Margin=new(2,0,2,3)};Grid.SetRow(meta,2);panel.Children.Add(meta);
   // Tag holds the CaptureItem, which Selected casts back.
   ListBoxItem card=new(){Content=panel,Tag=item,Width=200,Style=(Style)FindResource("CaptureCard")};
   System.Windows.Automation.AutomationProperties.SetName(card,item.Title);galleryCards.Add(card);
  }
  // The nav buttons and heading are set by Build, so they are null-checked before their highlight
  // is switched to the current view.
  FilterCards(selected);if(galleryNav!=null){galleryNav.Background=trash?Brushes.Transparent:Theme.Brush("#E8EFFC");galleryNav.Foreground=trash?Theme.Muted:Theme.Blue;trashNav!.Background=trash?Theme.Brush("#E8EFFC"):Brushes.Transparent;trashNav.Foreground=trash?Theme.Blue:Theme.Muted;}
  if(galleryHeading!=null)galleryHeading.Text=L.T(trash?"最近删除":"截图箱");if(clearBasket!=null)clearBasket.Visibility=trash?Visibility.Collapsed:Visibility.Visible;
  // Runs without being awaited; the disk total arrives later as the count tooltip.
  UpdateDiskUsage();
 }
 /// <summary>
 /// Detail text shows title and size for one item, a count for several, and nothing for none.
 /// </summary>
 void SelectionChanged(){var chosen=Selected();detail.Text=chosen.Count==1?$"{chosen[0].Title}\n{chosen[0].Width} × {chosen[0].Height}":chosen.Count>1?$"{L.T("已选择")} {chosen.Count}":"";selectionCount.Text=$"{L.T("已选择")} {chosen.Count}";selectionBar.Visibility=chosen.Count>0?Visibility.Visible:Visibility.Collapsed;(selectionBar.Tag as Action)?.Invoke();previewEmpty.Visibility=chosen.Count==1?Visibility.Collapsed:Visibility.Visible;
  // Layout runs before loading the preview because the preview column depends on the selection
  // count. A failed load goes to the status line instead of throwing.
  ResponsiveLayout();try{preview.Source=chosen.Count==1?app.Store.Load(chosen[0]):null;}catch(Exception ex){Notify(ex.Message);}UpdateActions();}
 /// <summary>
 /// busy overrides every predicate, so all tracked controls are disabled while Work runs.
 /// </summary>
 void UpdateActions(){foreach(var action in actions)action.Control.IsEnabled=!busy&&action.Enabled();}
 public void Notify(string message)=>status.Text=message;
 /// <summary>
 /// Re-entry is refused while busy. A batch export failure reports the failing item's title (or its
 /// id if the item no longer exists), the inner message and the paths already written. The finally
 /// block clears busy and calls Refresh, which ends in UpdateActions and re-enables the controls.
 /// </summary>
 async void Work(Func<Task> work){if(busy)return;busy=true;UpdateActions();try{await work();}catch(BatchExportException failed){CaptureItem? failedItem=app.Store.Items.FirstOrDefault(i=>i.Id==failed.FailedItemId);string message=$"{failed.Message}\n{failedItem?.Title??failed.FailedItemId}\n{failed.InnerException?.Message}\n{string.Join("\n",failed.CompletedPaths)}";Notify(message);Theme.Error(this,new IOException(message));}catch(Exception ex){Notify(ex.Message);Theme.Error(this,ex);}finally{busy=false;Refresh();}}
 /// <summary>
 /// The size is computed on the thread pool; for example, 5,242,880 bytes shows as 5.0 MB. Any
 /// failure is ignored and the tooltip keeps its previous value.
 /// </summary>
 async void UpdateDiskUsage(){try{long bytes=await Task.Run(() => app.Store.DiskBytes());count.ToolTip=$"{L.T("本地占用")}: {bytes/1024.0/1024.0:N1} MB";}catch{}}
 /// <summary>
 /// Guard for actions that need a selection in the active view; it explains the refusal on the
 /// status line.
 /// </summary>
 bool Need(){if(Selected().Count>0&&!trash)return true;Notify(L.T("请先选择未删除的截图。"));return false;}
 void Copy()=>Copy(false);
 /// <summary>
 /// The selection is captured before Work so later clicks don't change what is copied. Only a
 /// single item in non-file mode also puts its loaded bitmap on the clipboard, alongside the file
 /// list.
 /// </summary>
 void Copy(bool files){if(!Need())return;var chosen=Selected();Work(async()=>{var paths=await Task.Run(()=>app.Store.CreateCopySnapshot(chosen));NativeClipboard.WriteFiles(paths,!files&&chosen.Count==1?app.Store.Load(chosen[0]):null);Notify(L.T("已复制")+" "+chosen.Count+" · "+L.T(chosen.Count>1||files?"独立图片文件":"图片"));});}
 void Import(){var dialog=new Microsoft.Win32.OpenFileDialog{Multiselect=true,Filter="Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.tif;*.tiff"};if(dialog.ShowDialog(this)==true)ImportFiles(dialog.FileNames);}
 /// <summary>
 /// Files are imported one at a time. A failing file is recorded and the rest continue, and the
 /// summary lists the count and each error.
 /// </summary>
 void ImportFiles(string[] files)=>Work(async()=>{int imported=0;List<string> errors=[];
  foreach(string file in files){try{await Task.Run(()=>app.Store.Add(ImageFiles.Load(file),Path.GetFileNameWithoutExtension(file)));imported++;}catch(Exception ex){errors.Add(Path.GetFileName(file)+": "+ex.Message);}}
  Notify(L.T("已导入")+" "+imported+(errors.Count>0?"\n"+string.Join("\n",errors):""));});
 /// <summary>
 /// Files on the clipboard take precedence over a bitmap. Both paths switch to the active view and
 /// clear the search so the new items are visible.
 /// </summary>
 void Paste(){if(busy)return;try{var data=ClipboardReader();
   if(data.Files.Length>0){trash=false;search.Clear();ImportFiles(data.Files);}
   else if(data.Image!=null){var pasted=app.Store.Add(data.Image,L.T("粘贴图片"));trash=false;search.Clear();Refresh(pasted.Id);}
   else Notify(L.T("剪贴板中没有图片。"));}catch(Exception ex){Theme.Error(this,ex);}}
 /// <summary>
 /// Edits one item through a modal editor. On success the store is updated first, then the
 /// controller handles the editor's chosen action, and the item is reselected.
 /// </summary>
 void Edit(){if(!Need()||Selected().Count!=1)return;var item=Selected()[0];var editor=new Capture.EditorWindow(app.Store.Load(item),w=>app.EnsureFeature("appearance",w)){Owner=this};if(editor.ShowDialog()==true&&editor.Result!=null){try{app.Store.Update(item,editor.Result);app.HandleAction(item,editor.Action);Refresh(item.Id);}catch(Exception ex){Theme.Error(this,ex);}}}
 /// <summary>
 /// Each selected item opens its own pinned image.
 /// </summary>
 void Pin(){if(Need())foreach(var item in Selected())app.Pin(app.Store.Load(item));}
 void Tools(string mode){if(Need()&&Selected().Count==1)app.OpenTextTools(Selected()[0],mode,this);}
 void Rename(){if(!Need()||Selected().Count!=1)return;var item=Selected()[0];
  // Ask returns null when the dialog is closed without OK, and blank names are ignored.
  var title=Ask(this,"重命名",item.Title);if(!string.IsNullOrWhiteSpace(title))try{app.Store.Rename(item,title);Refresh(item.Id);}catch(Exception ex){Theme.Error(this,ex);}}
 /// <summary>
 /// Soft-deleted items leave the active view on Refresh and can be restored from the deleted view.
 /// </summary>
 void Delete(){if(Need()){app.Store.SoftDelete(Selected());Refresh();Notify(L.T("已移到最近删除，可恢复。"));}}
 /// <summary>
 /// Acts on every active item in the store, not just the visible ones, which is why it refuses
 /// while filtering. It confirms only when there is something to delete.
 /// </summary>
 void ClearBasket(Func<bool> confirm){if(busy||trash||Filtering)return;CaptureItem[] active=[.. app.Store.Items.Where(i=>!i.DeletedUtc.HasValue)];if(active.Length==0||!confirm())return;try{app.Store.SoftDelete(active);Refresh();Notify(L.T("已移到最近删除，可恢复。"));}catch(Exception ex){Theme.Error(this,ex);}}
 /// <summary>
 /// Purge permanently removes all deleted items after confirmation and only from the unfiltered
 /// deleted view.
 /// </summary>
 void Restore(){if(trash){app.Store.Restore(Selected());Refresh();}}void Purge(){if(trash&&!Filtering&&Theme.Confirm(this,"永久删除最近删除中的全部图片？此操作无法撤销。")){app.Store.PurgeDeleted();Refresh();}}
 void ClearCache(){if(Theme.Confirm(this,"清理复制缓存后，之前复制的文件可能无法粘贴。继续？")){app.Store.ClearCopyCache();Notify(L.T("复制缓存已清理。"));}}
 /// <summary>
 /// Load with true fetches the stored original, which is then written back over the current image.
 /// </summary>
 void RestoreOriginal(){if(Need()&&Selected().Count==1&&Theme.Confirm(this,"将当前截图恢复为首次编辑前的原图？")){var item=Selected()[0];app.Store.Update(item,app.Store.Load(item,true));Refresh(item.Id);}}
 /// <summary>
 /// Example: ids [a,b,c,d], selected {b,c}, delta −1. At index 1, b swaps with unselected a to give
 /// [b,a,c,d]; at index 2, c swaps with a to give [b,c,a,d], so the block moves up by one. Moving
 /// down walks indexes in reverse so a block moves together. Items already at an edge stay put.
 /// Only active ids are passed to Reorder.
 /// </summary>
 void Move(int delta){if(!Need())return;var ids=app.Store.Items.Where(i=>!i.DeletedUtc.HasValue).Select(i=>i.Id).ToList();var selected=Selected().Select(i=>i.Id).ToHashSet();var order=Enumerable.Range(0,ids.Count);if(delta>0)order=order.Reverse();foreach(int old in order){int next=old+delta;if(selected.Contains(ids[old])&&next>=0&&next<ids.Count&&!selected.Contains(ids[next]))(ids[old],ids[next])=(ids[next],ids[old]);}app.Store.Reorder(ids);Refresh();}
 /// <summary>
 /// Snapshot files are made off the UI thread, then the shell opens the folder of the first one.
 /// </summary>
 void ShowFiles(){if(!Need())return;var selected=Selected();Work(async()=>{var paths=await Task.Run(()=>app.Store.CreateCopySnapshot(selected));Process.Start(new ProcessStartInfo(Path.GetDirectoryName(paths[0])!){UseShellExecute=true});});}
 /// <summary>
 /// All selected images are loaded before the dialog opens. An accepted collage is stored as a new
 /// item and selected.
 /// </summary>
 void Collage(){if(!Need())return;var images=Selected().Select(i=>app.Store.Load(i)).ToArray();var dialog=new CollageWindow(images,w=>app.EnsureFeature("collageAdvanced",w)){Owner=this};
  if(dialog.ShowDialog()==true&&dialog.Result!=null){var item=app.Store.Add(dialog.Result,L.T("拼图"));Refresh(item.Id);}}
 /// <summary>
 /// The advanced PDF path needs the feature check and then an options dialog, after which it
 /// continues as a plain PDF export with those options. A plain PDF uses the standard options.
 /// </summary>
 void Export(string format){if(!Need())return;bool pro=format=="pdf-pro";if(pro&&!app.EnsureFeature("pdfAdvanced",this))return;var items=Selected();PdfOptions? pdfOptions=format=="pdf"?PdfOptions.Standard:null;
  if(pro){try{var pdf=new PdfExportWindow(app.Store,items){Owner=this};if(pdf.ShowDialog()!=true)return;pdfOptions=pdf.Options;format="pdf";}catch(Exception ex){Theme.Error(this,ex);return;}}
  // PNG and JPEG write one file per item into a chosen folder; other formats write to a single
  // chosen file.
  if(format is "png" or "jpeg"){var dialog=new Microsoft.Win32.OpenFolderDialog{InitialDirectory=app.Settings.ExportDirectory};if(dialog.ShowDialog(this)==true)Work(()=>ExportToAsync(format,items,dialog.FolderName));return;}
  // The default name is stamped with local time to the second, for example
  // Valdenia-20240101-093000.pdf.
  var save=new Microsoft.Win32.SaveFileDialog{Filter=format.ToUpper()+"|*."+format,FileName="Valdenia-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"."+format,InitialDirectory=app.Settings.ExportDirectory};
  // An existing file is refused rather than overwritten.
  if(save.ShowDialog(this)==true){if(File.Exists(save.FileName)){Notify(L.T("文件已存在，请选择新文件名。"));return;}Work(()=>ExportToAsync(format,items,save.FileName,pdfOptions));}}
 /// <summary>
 /// Clears the previous result and status first. Image export returns the list of written files,
 /// while ZIP and PDF report only the destination. An unknown format throws inside the task and
 /// surfaces to the caller.
 /// </summary>
 internal async Task ExportToAsync(string format,IReadOnlyList<CaptureItem> items,string destination,PdfOptions? options=null){
  exportResult.ClearResult();Notify("");
  try{string[] result=await Task.Run(() =>
   {if(format is "png" or "jpeg")
      return Exporter.Images(app.Store,items,destination,format=="jpeg",app.Settings.ExportPrefix);
    else if(format=="zip")
       Exporter.Zip(app.Store,items,destination);
    else if(format=="pdf")
        Exporter.Pdf(app.Store,items,destination,options);
    else throw new ArgumentException("Unsupported export format.",nameof(format));
    // On a batch failure the partial paths are shown as failed, then the exception is rethrown so
    // Work can report it.
    return[destination];});exportResult.ShowResult(result,true);}catch(BatchExportException ex){exportResult.ShowResult(ex.CompletedPaths,false);throw;}}
 /// <summary>
 /// Small modal text prompt with the text preselected on load. It returns the text only when OK
 /// sets DialogResult; closing the window returns null.
 /// </summary>
 public static string? Ask(Window owner,string title,string value){Window window=new(){Title=L.T(title),Width=420,Height=190,WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=owner,ResizeMode=ResizeMode.NoResize};
  StackPanel panel=new(){Margin=new Thickness(18)};var input=new TextBox{Text=value};panel.Children.Add(input);panel.Children.Add(Theme.Button("确定",()=>window.DialogResult=true,null,true));window.Content=panel;window.Loaded+=(_,_)=>{input.Focus();input.SelectAll();};return window.ShowDialog()==true?input.Text:null;}
}
