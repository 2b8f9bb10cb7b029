/*
 * Builds the deployment editor's whole visual tree in code: a wrapping toolbar, an optional info
 * banner, and a TreeDataGrid with a context menu and a hidden drop-indicator line, all beneath a
 * busy overlay. Nearly every control reaches the view model only through binding paths resolved
 * against the inherited DataContext, so a misspelled path is not caught at compile time.
 * InitializeComponent calls the helpers in order and passes one NameScope through them. The three
 * fields are filled as a side effect of those calls. The scope is attached and completed only
 * after every control has been registered. Icons are looked up from application resources by key
 * when each control is created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views
{
	public partial class DeploymentView : Controls.BaseUserControl<DeploymentViewModel>
	{
		/// <summary>
		/// Set while InitializeComponent runs; the null! initializers only silence nullable
		/// warnings, so these fields read as null before then.
		/// </summary>
		private TextBox MoveToPosition = null!;
		/// <summary>
		/// Shares its name with its type; expressions such as TreeDataGrid.SourceProperty in
		/// CreateItemsArea still reach the type's static member under C#'s rule for a member named
		/// like its type.
		/// </summary>
		private TreeDataGrid TreeDataGrid = null!;
		/// <summary>
		/// Thin highlight line laid over the top of the grid's cell; CreateItemsArea explains why
		/// it never blocks input.
		/// </summary>
		private Border DropIndicator = null!;

		/// <summary>Builds the view layout, its key bindings and styles.</summary>
		private void InitializeComponent()
		{
			var nameScope = new NameScope();

			AddKeyBinding( "Ctrl+A", "SelectAllCommand" );
			AddKeyBinding( "Delete", "DeleteCommand" );
			AddKeyBinding( "Ctrl+Z", "UndoCommand" );
			AddKeyBinding( "Ctrl+Y", "RedoCommand" );
			AddKeyBinding( "Alt+Up", "MoveUpCommand" );
			AddKeyBinding( "Alt+Down", "MoveDownCommand" );
			AddKeyBinding( "Ctrl+S", "SaveCommand" );
			AddKeyBinding( "Ctrl+Shift+S", "SaveAsCommand" );

			Styles.Add( new Style( x => x.OfType<MenuItem>().Class( ":disabled" ).Descendant().OfType<PathIcon>() )
			{
				Setters = { new Setter( OpacityProperty, 0.4 ) }
			} );
			Styles.Add( new Style( x => x.OfType<MenuItem>().Class( ":disabled" ).Descendant().OfType<Image>() )
			{
				Setters = { new Setter( OpacityProperty, 0.4 ) }
			} );

			var layoutGrid = new Grid { RowDefinitions = new RowDefinitions( "Auto,*" ) };
			layoutGrid.Children.Add( CreateToolbar( nameScope ) );

			var contentGrid = new Grid();
			Grid.SetRow( contentGrid, 1 );
			contentGrid.Children.Add( CreateItemsArea( nameScope ) );
			layoutGrid.Children.Add( contentGrid );

			var rootGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
			rootGrid.Children.Add( layoutGrid );
			rootGrid.Children.Add( new Controls.BusyOverlay() );
			Content = rootGrid;

			NameScope.SetNameScope( this, nameScope );
			nameScope.Complete();
		}

		/// <summary>
		/// Adds a shortcut on this view that runs the view-model command found at commandPath; the
		/// matching context menu entries only display these gestures and do not handle them.
		/// </summary>
		private void AddKeyBinding(string gesture, string commandPath)
		{
			// Gesture strings such as "Ctrl+Shift+S" name the modifiers joined by plus signs, with
			// the key last.
			var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse( gesture ) };
			// A KeyBinding sits outside the visual tree, so passing this view as the anchor is
			// what lets the path resolve against the view's DataContext and follow it when it
			// changes.
			keyBinding.Bind( KeyBinding.CommandProperty, new Binding( commandPath ), this );
			KeyBindings.Add( keyBinding );
		}

		/// <summary>
		/// Builds row 0: flat command buttons grouped by separators, then the move-to-position and
		/// filter inputs, inside a border with a bottom rule. The WrapPanel lets buttons flow onto
		/// extra lines when the view is narrow.
		/// </summary>
		private Border CreateToolbar(NameScope nameScope)
		{
			var toolbar = new WrapPanel { Orientation = Orientation.Horizontal };

			// Styles added to the panel reach only its descendants, so this flat look applies just
			// to buttons here that carry the tb class, never to the banner buttons.
			toolbar.Styles.Add( new Style( x => x.OfType<Button>().Class( "tb" ) )
			{
				Setters =
				{
					new Setter( HeightProperty, 30d ),
					new Setter( MinWidthProperty, 30d ),
					new Setter( TemplatedControl.PaddingProperty, new Thickness( 6, 4, 6, 4 ) ),
					new Setter( TemplatedControl.BackgroundProperty, Brushes.Transparent ),
					new Setter( TemplatedControl.BorderThicknessProperty, new Thickness( 0 ) ),
					new Setter( TemplatedControl.CornerRadiusProperty, new CornerRadius( 4 ) )
				}
			} );
			// Declared after the base tb style, the pointer-over and pressed styles replace its
			// transparent background while the state holds; dynamic resources keep them in step
			// with theme switches.
			toolbar.Styles.Add( new Style( x => x.OfType<Button>().Class( "tb" ).Class( ":pointerover" ) )
			{
				Setters = { new Setter( TemplatedControl.BackgroundProperty, new DynamicResourceExtension( "SystemControlHighlightListLowBrush" ) ) }
			} );
			toolbar.Styles.Add( new Style( x => x.OfType<Button>().Class( "tb" ).Class( ":pressed" ) )
			{
				Setters = { new Setter( TemplatedControl.BackgroundProperty, new DynamicResourceExtension( "SystemControlHighlightListMediumBrush" ) ) }
			} );
			// When a tb button is disabled, for example because its command cannot execute, its
			// icon and text drop to 0.35 opacity.
			toolbar.Styles.Add( new Style( x => x.OfType<Button>().Class( "tb" ).Class( ":disabled" ).Descendant().OfType<PathIcon>() )
			{
				Setters = { new Setter( OpacityProperty, 0.35 ) }
			} );
			toolbar.Styles.Add( new Style( x => x.OfType<Button>().Class( "tb" ).Class( ":disabled" ).Descendant().OfType<TextBlock>() )
			{
				Setters = { new Setter( OpacityProperty, 0.35 ) }
			} );
			// Separators are plain 1x20 borders; CreateSeparator only adds the sep class, so their
			// size, margin and color come entirely from this style.
			toolbar.Styles.Add( new Style( x => x.OfType<Border>().Class( "sep" ) )
			{
				Setters =
				{
					new Setter( WidthProperty, 1d ),
					new Setter( HeightProperty, 20d ),
					new Setter( MarginProperty, new Thickness( 4, 0, 4, 0 ) ),
					new Setter( Border.BackgroundProperty, new DynamicResourceExtension( "SystemControlForegroundBaseMediumLowBrush" ) ),
					new Setter( VerticalAlignmentProperty, VerticalAlignment.Center )
				}
			} );

			// Each button's Command binds by path to the inherited DataContext; for buttons that
			// have shortcuts, the tooltip repeats the gesture that InitializeComponent registers
			// through AddKeyBinding.
			toolbar.Children.Add( CreateToolbarButton( "SaveCommand", "Save (Ctrl+S)", CreateIconWithText( "DraftSave", "Save", FontWeight.Normal ) ) );
			toolbar.Children.Add( CreateToolbarButton( "SaveAsCommand", "Save As (Ctrl+Shift+S)", CreateToolbarIcon( "ContentSaveAs" ) ) );
			toolbar.Children.Add( CreateToolbarButton( "ExportToTaskCommand", "Export as Task Attachment", CreateToolbarIcon( "TaskListSquare" ) ) );
			toolbar.Children.Add( CreateSeparator() );
			toolbar.Children.Add( CreateToolbarButton( "AddComponentsCommand", "Add components (file system, basket, branch, commit, date range, task ID)", CreateIconWithText( "FilePlus", "Add", FontWeight.Normal ) ) );
			toolbar.Children.Add( CreateSeparator() );
			toolbar.Children.Add( CreateToolbarButton( "RefreshCommand", "Refresh deployment items", CreateToolbarIcon( "Refresh" ) ) );
			toolbar.Children.Add( CreateToolbarButton( "UpdateToLatestCommand", "Update selected items to latest version", CreateToolbarIcon( "SourceBranchSync" ) ) );
			toolbar.Children.Add( CreateToolbarButton( "FetchDbSnapshotCommand", "Compare deployment scripts against database", CreateToolbarIcon( "DatabaseSearch" ) ) );
			toolbar.Children.Add( CreateToolbarButton( "WhatIfCommand", "What-If: Preview deployment without executing", CreateToolbarIcon( "Question" ) ) );
			toolbar.Children.Add( CreateSeparator() );
			toolbar.Children.Add( CreateToolbarButton( "SqlExportCommand", "Export Deployment as SQL Script", CreateToolbarIcon( "FileExport" ) ) );
			toolbar.Children.Add( CreateToolbarButton( "DeployCommand", "Deploy", CreateIconWithText( "Play", "Deploy", FontWeight.SemiBold ) ) );
			toolbar.Children.Add( CreateSeparator() );

			// Undo and redo also bind IsEnabled to CanUndo and CanRedo on top of their commands,
			// so either source can disable them.
			var undoButton = CreateToolbarButton( "UndoCommand", "Undo (Ctrl+Z)", CreateToolbarIcon( "Undo" ) );
			undoButton.Bind( IsEnabledProperty, new Binding( "CanUndo" ) );
			toolbar.Children.Add( undoButton );

			var redoButton = CreateToolbarButton( "RedoCommand", "Redo (Ctrl+Y)", CreateToolbarIcon( "Redo" ) );
			redoButton.Bind( IsEnabledProperty, new Binding( "CanRedo" ) );
			toolbar.Children.Add( redoButton );

			toolbar.Children.Add( CreateSeparator() );
			toolbar.Children.Add( CreateToolbarButton( "MoveUpCommand", "Move Up (Alt+Up)", CreateToolbarIcon( "ArrowUp" ) ) );
			toolbar.Children.Add( CreateToolbarButton( "MoveDownCommand", "Move Down (Alt+Down)", CreateToolbarIcon( "ArrowDown" ) ) );

			toolbar.Children.Add( new TextBlock
			{
				Text = "Pos:",
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness( 4, 0, 2, 0 ),
				FontSize = 12,
				Opacity = 0.7
			} );

			// Plain text with no binding or validation, defaulting to "1"; it is kept in a field
			// and registered by name so that code-behind can read it.
			MoveToPosition = new TextBox
			{
				Name = "MoveToPosition",
				Width = 40,
				Text = "1",
				VerticalAlignment = VerticalAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				Padding = new Thickness( 2 ),
				FontSize = 12,
				Height = 26
			};
			// Must be registered before InitializeComponent attaches and completes the scope,
			// because the scope accepts no registrations after Complete.
			nameScope.Register( "MoveToPosition", MoveToPosition );
			toolbar.Children.Add( MoveToPosition );

			// Unlike the other toolbar buttons, this one has no Command binding and acts through
			// its Click handler, so no view-model state ever disables it.
			var moveToButton = new Button { Content = CreateToolbarIcon( "MoveTo" ) };
			moveToButton.Classes.Add( "tb" );
			ToolTip.SetTip( moveToButton, "Move selected items to this position" );
			moveToButton.Click += OnMoveToClick;
			toolbar.Children.Add( moveToButton );

			toolbar.Children.Add( CreateSeparator() );
			toolbar.Children.Add( new TextBlock
			{
				Text = "Filter:",
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 12,
				Opacity = 0.7,
				Margin = new Thickness( 0, 0, 4, 0 )
			} );

			var filterBox = new TextBox
			{
				Width = 180,
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 12,
				Watermark = "Search paths...",
				Height = 26
			};
			// TextBox.Text binds two-way by default, so each keystroke pushes the new text
			// straight into FilterText.
			filterBox.Bind( TextBox.TextProperty, new Binding( "FilterText" ) );
			toolbar.Children.Add( filterBox );

			var toolbarBorder = new Border
			{
				Padding = new Thickness( 4, 2, 4, 2 ),
				BorderThickness = new Thickness( 0, 0, 0, 1 ),
				Child = toolbar
			};
			Grid.SetRow( toolbarBorder, 0 );
			// Bound as a dynamic resource rather than set once, so the bottom rule recolors when
			// the theme changes.
			toolbarBorder.Bind( Border.BorderBrushProperty, new DynamicResourceExtension( "SystemControlForegroundBaseMediumLowBrush" ) );
			return toolbarBorder;
		}

		/// <summary>
		/// Builds row 1 of the layout: the banner above the tree grid, plus a drop indicator that
		/// shares the grid's cell.
		/// </summary>
		private Grid CreateItemsArea(NameScope nameScope)
		{
			var grid = new Grid { RowDefinitions = new RowDefinitions( "Auto,*" ) };
			grid.Children.Add( CreateBanner() );

			var treeDataGrid = new TreeDataGrid
			{
				Name = "TreeDataGrid",
				ContextMenu = CreateContextMenu()
			};
			nameScope.Register( "TreeDataGrid", treeDataGrid );
			Grid.SetRow( treeDataGrid, 1 );
			// Rows and columns come entirely from the view model's Source; the grid declares none
			// of its own.
			treeDataGrid.Bind( TreeDataGrid.SourceProperty, new Binding( "Source" ) );
			// Lets the grid act as a drag-and-drop target; this method attaches no drag handlers.
			DragDrop.SetAllowDrop( treeDataGrid, true );
			TreeDataGrid = treeDataGrid;
			grid.Children.Add( treeDataGrid );

			// Hidden, 3 pixels tall and top-aligned in the same row as the grid, so it lies over
			// the grid without taking layout space. IsHitTestVisible is false so it never swallows
			// pointer or drag events meant for the rows underneath.
			var dropIndicator = new Border
			{
				Name = "DropIndicator",
				IsVisible = false,
				Height = 3,
				Background = Brush.Parse( "#0078D7" ),
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Top,
				IsHitTestVisible = false,
				Margin = new Thickness( 0 ),
				Effect = new DropShadowEffect
				{
					BlurRadius = 4,
					Color = Color.Parse( "#0078D7" ),
					Opacity = 0.5
				}
			};
			nameScope.Register( "DropIndicator", dropIndicator );
			Grid.SetRow( dropIndicator, 1 );
			DropIndicator = dropIndicator;
			grid.Children.Add( dropIndicator );

			return grid;
		}

		/// <summary>
		/// The banner stays hidden unless IsBannerVisible is true; its message and all three
		/// buttons bind by path, so it holds no state of its own.
		/// </summary>
		private static Border CreateBanner()
		{
			var infoPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn( infoPanel, 0 );

			// Calls CreateIcon directly with a fixed blue foreground instead of the themed
			// IconForeground used by toolbar icons.
			var infoIcon = CreateIcon( "Info", 16 );
			infoIcon.Foreground = Brush.Parse( "#3B7DDB" );
			infoPanel.Children.Add( infoIcon );

			var message = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 12
			};
			message.Bind( TextBlock.TextProperty, new Binding( "BannerMessage" ) );
			message.Bind( TextBlock.ForegroundProperty, new DynamicResourceExtension( "TextFillColorPrimaryBrush" ) );
			infoPanel.Children.Add( message );

			var actionsPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				VerticalAlignment = VerticalAlignment.Center
			};
			// Column 2 of the Auto,*,Auto grid; the star column between the two panels takes the
			// spare width, which pushes these actions to the right edge.
			Grid.SetColumn( actionsPanel, 2 );

			var updateAllButton = new Button
			{
				Padding = new Thickness( 6, 3, 6, 3 ),
				FontSize = 11,
				Content = new TextBlock { Text = "Update to Latest" }
			};
			updateAllButton.Bind( Button.CommandProperty, new Binding( "UpdateAllToLatestCommand" ) );
			ToolTip.SetTip( updateAllButton, "Update all items to latest version" );
			actionsPanel.Children.Add( updateAllButton );

			var verifyButton = new Button
			{
				Padding = new Thickness( 6, 3, 6, 3 ),
				FontSize = 11,
				Content = new TextBlock { Text = "Verify" }
			};
			verifyButton.Bind( Button.CommandProperty, new Binding( "VerifyCommand" ) );
			ToolTip.SetTip( verifyButton, "Re-verify all items" );
			actionsPanel.Children.Add( verifyButton );

			var dismissIcon = CreateIcon( "Dismiss", 12 );
			dismissIcon.Bind( PathIcon.ForegroundProperty, new DynamicResourceExtension( "TextFillColorSecondaryBrush" ) );

			var dismissButton = new Button
			{
				Padding = new Thickness( 4, 2, 4, 2 ),
				Background = Brushes.Transparent,
				BorderThickness = new Thickness( 0 ),
				Content = dismissIcon
			};
			dismissButton.Bind( Button.CommandProperty, new Binding( "DismissBannerCommand" ) );
			ToolTip.SetTip( dismissButton, "Dismiss" );
			actionsPanel.Children.Add( dismissButton );

			var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions( "Auto,*,Auto" ) };
			bannerGrid.Children.Add( infoPanel );
			bannerGrid.Children.Add( actionsPanel );

			// The background string puts an alpha prefix before the same RGB as the border brush,
			// so the fill is a faint tint of the border color.
			var banner = new Border
			{
				Background = Brush.Parse( "#1A3B7DDB" ),
				BorderBrush = Brush.Parse( "#3B7DDB" ),
				BorderThickness = new Thickness( 0, 0, 0, 1 ),
				Padding = new Thickness( 10, 6, 10, 6 ),
				Child = bannerGrid
			};
			Grid.SetRow( banner, 0 );
			banner.Bind( IsVisibleProperty, new Binding( "IsBannerVisible" ) );
			return banner;
		}

		/// <summary>
		/// Menu commands bind by path and take the DataContext of the grid the menu is attached to,
		/// so they target the same view model as the toolbar.
		/// </summary>
		private static ContextMenu CreateContextMenu()
		{
			var menu = new ContextMenu();
			menu.Items.Add( CreateMenuItem( "Move Up", "MoveUpCommand", "ArrowUp", "Alt+Up" ) );
			menu.Items.Add( CreateMenuItem( "Move Down", "MoveDownCommand", "ArrowDown", "Alt+Down" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Add Components...", "AddComponentsCommand", "FilePlus" ) );
			menu.Items.Add( CreateMenuItem( "Add to Basket", "AddToBasketCommand", "Basket" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Save", "SaveCommand", "DraftSave", "Ctrl+S" ) );
			menu.Items.Add( CreateMenuItem( "Save As...", "SaveAsCommand", "ContentSaveEdit", "Ctrl+Shift+S" ) );
			menu.Items.Add( CreateMenuItem( "Export to Task...", "ExportToTaskCommand", "TaskListSquare" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Refresh", "RefreshCommand", "Refresh" ) );
			menu.Items.Add( CreateMenuItem( "Update to Latest", "UpdateToLatestCommand", "SourceBranchSync" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Compare with Latest", "CompareWithLatestCommand", "Compare" ) );
			menu.Items.Add( CreateMenuItem( "Compare with Workspace", "CompareWithWorkspaceCommand", "FileDocument" ) );
			menu.Items.Add( CreateMenuItem( "View History", "ViewHistoryCommand", "History" ) );
			menu.Items.Add( CreateMenuItem( "Open Script", "OpenScriptCommand", "FileDocument" ) );
			menu.Items.Add( CreateMenuItem( "Compare Item with DB Snapshot", "CompareWithDbSnapshotCommand", "DatabaseSearch" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Undo", "UndoCommand", "Undo", "Ctrl+Z" ) );
			menu.Items.Add( CreateMenuItem( "Redo", "RedoCommand", "Redo", "Ctrl+Y" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Delete", "DeleteCommand", "Delete", "Delete" ) );
			menu.Items.Add( new Separator() );
			menu.Items.Add( CreateMenuItem( "Fetch DB Snapshot", "FetchDbSnapshotCommand", "DatabaseSearch" ) );
			menu.Items.Add( CreateMenuItem( "Verify", "VerifyCommand", "Verify" ) );
			menu.Items.Add( CreateMenuItem( "What If", "WhatIfCommand", "Question" ) );
			menu.Items.Add( CreateMenuItem( "SQL Export", "SqlExportCommand", "FileExport" ) );
			return menu;
		}

		/// <summary>
		/// InputGesture only labels the item with its shortcut; the keys themselves work through
		/// the view's KeyBindings. A null gesture leaves the label empty.
		/// </summary>
		private static MenuItem CreateMenuItem(string header, string commandPath, string iconKey, string? gesture = null)
		{
			var item = new MenuItem { Header = header };
			item.Bind( MenuItem.CommandProperty, new Binding( commandPath ) );
			if ( gesture != null )
				item.InputGesture = KeyGesture.Parse( gesture );
			item.Icon = CreateIcon( iconKey, 16 );
			return item;
		}

		/// <summary>
		/// Used for every command button except move-to; the tb class opts it into the toolbar
		/// styles.
		/// </summary>
		private static Button CreateToolbarButton(string commandPath, string toolTip, object content)
		{
			var button = new Button();
			button.Classes.Add( "tb" );
			button.Bind( Button.CommandProperty, new Binding( commandPath ) );
			ToolTip.SetTip( button, toolTip );
			button.Content = content;
			return button;
		}

		/// <summary>
		/// Places an icon before a label; the weight is chosen per button, so Deploy can stand out
		/// in SemiBold.
		/// </summary>
		private static StackPanel CreateIconWithText(string iconKey, string text, FontWeight fontWeight)
		{
			var panel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 4
			};
			panel.Children.Add( CreateToolbarIcon( iconKey ) );
			panel.Children.Add( new TextBlock
			{
				Text = text,
				VerticalAlignment = VerticalAlignment.Center,
				FontWeight = fontWeight
			} );
			return panel;
		}

		private static Border CreateSeparator()
		{
			var separator = new Border();
			separator.Classes.Add( "sep" );
			return separator;
		}

		/// <summary>
		/// Toolbar icons take their fill from the IconForeground resource dynamically, so they
		/// follow theme changes. Icons made by CreateIcon alone keep the default foreground unless
		/// the caller sets one.
		/// </summary>
		private static PathIcon CreateToolbarIcon(string iconKey)
		{
			var icon = CreateIcon( iconKey, 16 );
			icon.Bind( PathIcon.ForegroundProperty, new DynamicResourceExtension( "IconForeground" ) );
			return icon;
		}

		/// <summary>
		/// The geometry is looked up once, when the icon is built, and is not tracked afterwards.
		/// If no Application is running or the key does not resolve to a Geometry, Data is null and
		/// the icon renders blank instead of throwing.
		/// </summary>
		private static PathIcon CreateIcon(string iconKey, double size)
		{
			return new PathIcon
			{
				Data = Application.Current?.FindResource( iconKey ) as Geometry,
				Width = size,
				Height = size
			};
		}
	}
}
