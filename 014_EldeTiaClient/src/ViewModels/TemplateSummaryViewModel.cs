/*
 * Shows the templates from the template service in a sortable, filterable grid tab and lets the
 * user open the selected one. Loading runs on a worker thread. It wraps each template in a proxy
 * that carries a "Weight" value, then replaces the contents of a keyed cache on the UI thread. The
 * cache feeds a filtered, bound collection that the grid reads. Saved-template events re-read one
 * template and upsert it into the same cache. Opening a template only publishes an event carrying
 * its path.
 */
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using Avalonia.Controls.Models.TreeDataGrid;

namespace EldeTia.Client.ViewModels
{
	public class TemplateSummaryViewModel : TabControlViewModelBase, IHandle<TemplateSavedEvent>
	{
		private readonly ITemplateService _templateService;
		private readonly IEventAggregatorService _eventAggregatorService;

		private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Keyed by full file name, so a later AddOrUpdate with the same path replaces the earlier
		/// row instead of adding a second one.
		/// </summary>
		private readonly SourceCache<DynamicProxy<IEldeTiaTemplate>, string> _sourceCache =
			new(x => x.ProxiedObject.FullFileName ?? string.Empty);

		/// <summary>
		/// Holds the cache pipeline subscription until Dispose ends it.
		/// </summary>
		private readonly List<IDisposable> _disposables = [];

		/// <summary>
		/// Assigned by Bind in the constructor and wrapped by the grid source, so it must be bound
		/// before CreateDataGridSource runs.
		/// </summary>
		private readonly ReadOnlyObservableCollection<DynamicProxy<IEldeTiaTemplate>> _templateSource;

		private string _filter = string.Empty;
		private int _selectedItemsCount;
		private DynamicProxy<IEldeTiaTemplate>? _selectedItem;
		private bool _isBusy;

		public string Filter
		{
			get => _filter;
			set => this.RaiseAndSetIfChanged(ref _filter, value);
		}

		public FlatTreeDataGridSource<DynamicProxy<IEldeTiaTemplate>> TemplateSource { get; }

		public int SelectedItemsCount
		{
			get => _selectedItemsCount;
			set => this.RaiseAndSetIfChanged(ref _selectedItemsCount, value);
		}

		public DynamicProxy<IEldeTiaTemplate>? SelectedItem
		{
			get => _selectedItem;
			set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
		}

		public bool IsBusy
		{
			get => _isBusy;
			set => this.RaiseAndSetIfChanged(ref _isBusy, value);
		}

		public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
		public ReactiveCommand<Unit, Unit> OpenTemplateCommand { get; }

		public TemplateSummaryViewModel(
			ITemplateService templateService,
			IEventAggregatorService eventAggregatorService)
		{
			_templateService = templateService;
			_eventAggregatorService = eventAggregatorService;
			_eventAggregatorService.Subscribe(this);
			Title = "Template Summary";
			TabIconKey = "FormatListBulleted";

			// Only the last filter text after 200 ms without changes builds a predicate, so typing
			// "net" quickly refilters once rather than three times.
			var filterPredicate = this.WhenAnyValue(x => x.Filter)
				.Throttle(TimeSpan.FromMilliseconds(200))
				.Select(CreateFilter);

			// ObserveOn moves every change to the main thread, so the bound collection the grid
			// reads is only changed there.
			var subscription = _sourceCache
				.Connect()
				.Filter(filterPredicate)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Bind(out _templateSource)
				.Subscribe();
			_disposables.Add(subscription);

			// Must come after Bind, which is what fills _templateSource.
			TemplateSource = CreateDataGridSource();

			RefreshCommand = ReactiveCommand.CreateFromTask(LoadTemplatesAsync);

			var canOpenTemplate = this.WhenAnyValue(x => x.SelectedItem)
				.Select(x => x != null);
			OpenTemplateCommand = ReactiveCommand.CreateFromTask(OpenSelectedTemplate, canOpenTemplate);

			// If the selection is not a row selection model, the handler is never attached, so
			// SelectedItem stays null and OpenTemplateCommand stays disabled.
			var selection = TemplateSource.Selection;
			if (selection is TreeDataGridRowSelectionModel<DynamicProxy<IEldeTiaTemplate>> selectionModel)
			{
				selectionModel.SingleSelect = false;
				selectionModel.SelectionChanged += (_, _) =>
				{
					SelectedItemsCount = selectionModel.Count;
					SelectedItem = selectionModel.SelectedItem;
				};
			}
		}

		/// <summary>
		/// Returns a predicate that matches a case-insensitive substring of file name, category or
		/// name, where a null field never matches. Blank or whitespace text matches every item. For
		/// example, "Net" becomes "net" and matches a category "Network".
		/// </summary>
		private Func<DynamicProxy<IEldeTiaTemplate>, bool> CreateFilter(string filterText)
		{
			if (string.IsNullOrWhiteSpace(filterText))
			{
				return _ => true;
			}

			var lowerFilter = filterText.ToLowerInvariant();
			return item =>
			{
				var template = item.ProxiedObject;
				return (template.FileName?.ToLowerInvariant().Contains(lowerFilter) ?? false) ||
					(template.Category?.ToLowerInvariant().Contains(lowerFilter) ?? false) ||
					(template.Name?.ToLowerInvariant().Contains(lowerFilter) ?? false);
			};
		}

		private FlatTreeDataGridSource<DynamicProxy<IEldeTiaTemplate>> CreateDataGridSource()
		{
			// Both comparers order by the proxy's Weight and break ties by file name ignoring
			// case. Tied rows therefore stay A to Z in either direction. For example, weights 5
			// and 5 with names "b" and "a" sort as a, b both ascending and descending.
			var weightColumn = new TextColumn<DynamicProxy<IEldeTiaTemplate>, int>(
				"Weight",
				x => x.GetProperty<int>("Weight"),
				width: new GridLength(80),
				options: new TextColumnOptions<DynamicProxy<IEldeTiaTemplate>>
				{
					CompareAscending = (a, b) =>
					{
						// A null row compares equal to anything.
						if (a == null || b == null) return 0;
						var result = a.GetProperty<int>("Weight").CompareTo(b.GetProperty<int>("Weight"));
						return result == 0
							? string.Compare(a.ProxiedObject?.FileName, b.ProxiedObject?.FileName, StringComparison.OrdinalIgnoreCase)
							: result;
					},
					CompareDescending = (a, b) =>
					{
						if (a == null || b == null) return 0;
						var result = b.GetProperty<int>("Weight").CompareTo(a.GetProperty<int>("Weight"));
						return result == 0
							? string.Compare(a.ProxiedObject?.FileName, b.ProxiedObject?.FileName, StringComparison.OrdinalIgnoreCase)
							: result;
					}
				});

			var source = new FlatTreeDataGridSource<DynamicProxy<IEldeTiaTemplate>>(_templateSource)
			{
				Columns =
				{
					weightColumn,
					new TextColumn<DynamicProxy<IEldeTiaTemplate>, string>("Category", 
						x => x.ProxiedObject.Category ?? string.Empty, 
						new GridLength(1, GridUnitType.Star)),
					new TextColumn<DynamicProxy<IEldeTiaTemplate>, string>("File Name",
						x => x.ProxiedObject.FileName ?? string.Empty,
						new GridLength(1, GridUnitType.Star)),
					new TemplateColumn<DynamicProxy<IEldeTiaTemplate>>(
						"Status",
						new FuncDataTemplate<DynamicProxy<IEldeTiaTemplate>>((item, _) => CreateStatusBadge(item)),
						null,
						new GridLength(100))
				}
			};

			// Allows multiple selected rows and starts the grid sorted by weight, lowest first.
			source.RowSelection!.SingleSelect = false;
			((ITreeDataGridSource)source).SortBy(weightColumn, System.ComponentModel.ListSortDirection.Ascending);

			return source;
		}

		/// <summary>
		/// Builds a rounded green "VALID" or red "INVALID" badge with a tooltip from the template's
		/// IsValid flag. A null row gets no control.
		/// </summary>
		private static Control? CreateStatusBadge(DynamicProxy<IEldeTiaTemplate>? item)
		{
			if (item == null) return null;

			var isValid = item.ProxiedObject.IsValid;
			var statusText = isValid ? "VALID" : "INVALID";
			var statusColor = isValid ? Color.FromRgb(40, 167, 69) : Color.FromRgb(220, 53, 69);
			var statusTooltip = isValid ? "Template is valid" : "Template has validation errors";

			var badge = new Border
			{
				Background = new SolidColorBrush(statusColor),
				CornerRadius = new Avalonia.CornerRadius(12),
				Padding = new Avalonia.Thickness(8, 2),
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
			};

			var textBlock = new TextBlock
			{
				Text = statusText,
				Foreground = new SolidColorBrush(Colors.White),
				FontSize = 10,
				FontWeight = FontWeight.SemiBold,
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
			};

			badge.Child = textBlock;
			ToolTip.SetTip(badge, statusTooltip);

			return badge;
		}

		/// <summary>
		/// Loads the templates once, after base initialization has finished.
		/// </summary>
		public override async Task Initialize()
		{
			await base.Initialize();
			await LoadTemplatesAsync();
		}

		/// <summary>
		/// Reads all templates off the UI thread, orders them by deployment weight (a missing
		/// deployment counts as 0), and stores that weight on each proxy. It then clears and
		/// refills the cache in one blocking UI-thread call. Failures are only logged, and IsBusy
		/// is reset in every case.
		/// </summary>
		private async Task LoadTemplatesAsync()
		{
			try
			{
				IsBusy = true;
				BusyMessage = "Loading templates...";

				await Task.Run(() =>
				{
					var templates = _templateService.GetTemplates().ToList();
					_logger.LogInformation("Loaded {Count} templates", templates.Count);

					var proxyList = new List<DynamicProxy<IEldeTiaTemplate>>();
					foreach (var template in templates.OrderBy(t => t.Deployment?.Weight ?? 0))
					{
						var proxy = new DynamicProxy<IEldeTiaTemplate>(template);
						var weight = template.Deployment?.Weight ?? 0;
						proxy.SetProperty("Weight", weight);
						proxyList.Add(proxy);
					}

					Dispatcher.UIThread.Invoke(() =>
					{
						_sourceCache.Clear();
						_sourceCache.AddOrUpdate(proxyList);
					});
				});

				_logger.LogInformation("Template Summary loaded with {Count} templates", _templateSource.Count);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to load templates");
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Publishes an open event only when the selected item has a path and that file exists. A
		/// missing file is logged as a warning and nothing is opened.
		/// </summary>
		private async Task OpenSelectedTemplate()
		{
			if (SelectedItem?.ProxiedObject?.FullFileName == null)
			{
				return;
			}

			try
			{
				var templatePath = SelectedItem.ProxiedObject.FullFileName;
				if (!File.Exists(templatePath))
				{
					_logger.LogWarning("Template file not found: {Path}", templatePath);
					return;
				}

				_eventAggregatorService.PublishOnCurrentThread(new OpenTemplateEvent(templatePath));
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to open template: {Path}", SelectedItem?.ProxiedObject?.FullFileName);
			}
		}

		/// <summary>
		/// Re-reads the whole template list and picks the entry whose full file name matches the
		/// saved path, ignoring case. It rebuilds that entry's proxy and Weight and upserts it by
		/// key. If no template matches, the grid is left unchanged. Exceptions are logged, not
		/// rethrown.
		/// </summary>
		public void Handle(TemplateSavedEvent message)
		{
			try
			{
				var templatePath = message.TemplateFilePath;
				if (string.IsNullOrWhiteSpace(templatePath))
				{
					return;
				}

				_logger.LogInformation("Template saved event received for: {Path}", templatePath);

				var template = _templateService.GetTemplates()
					.FirstOrDefault(t => string.Equals(t.FullFileName, templatePath, StringComparison.OrdinalIgnoreCase));

				if (template != null)
				{
					var proxy = new DynamicProxy<IEldeTiaTemplate>(template);
					proxy.SetProperty("Weight", template.Deployment?.Weight ?? 0);

					// Invoke blocks the handling thread until the cache update has run on the UI
					// thread.
					Dispatcher.UIThread.Invoke(() =>
					{
						_sourceCache.AddOrUpdate(proxy);
					});

					_logger.LogInformation("Template Summary updated for: {Path}, IsValid: {IsValid}", 
						templatePath, template.IsValid);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to handle TemplateSavedEvent for: {Path}", message.TemplateFilePath);
			}
		}

		/// <summary>
		/// Stops receiving saved-template events and disposes the pipeline subscription, which ends
		/// updates to the bound collection.
		/// </summary>
		public void Dispose()
		{
			_eventAggregatorService.Unsubscribe(this);
			foreach (var disposable in _disposables)
			{
				disposable.Dispose();
			}
			_disposables.Clear();
		}
	}
}
