/*
 * Shows tasks filtered by free text and by a claimed-status picker. Typing in the search box or
 * changing the picker schedules FilterTasks on a background scheduler with a FILTER_DELAY_MS
 * delay. FilterTasks reads both controls back into properties, rebuilds Model from
 * Models.Task.GetTasks(true), reloads the list and refreshes the nav bar. The nav bar gains a Map
 * button when any listed task has a completion location. OnResume runs the filter directly, and a
 * tapped task is reloaded from the database before its detail page opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Presenters;

#pragma warning disable CS8618
namespace Synotec.Mobile.Presenters
{
	public class TasksPR : PagePresenterBase<List<Models.Task>, TasksVPage>
	{
		#region Constructors
		public TasksPR():base()
		{
			Title = T.Tasks;

		}

		protected override void InitialiseModel(object[] parameters)
		{
		}

		/// <summary>
		/// This is an index into the five GetChoices entries, where 0 is the empty entry meaning no
		/// status filter. It must stay within 0 to 4, because both GetChoices and FilterTasks index
		/// the list with it.
		/// </summary>
		public int SelectedStatusIndex { get; set; }
		public string SelectedStatus { get; set; }
		public string SearchText { get; set; }
		/// <summary>
		/// The scheduler is created in InitialisePage and disposed in Dispose.
		/// </summary>
		private BackgroundScheduler _filterScheduler;

		public const int FILTER_DELAY_MS = 500;

		#endregion

		#region Initialisation and state management

		protected override void InitialisePage()
		{
			base.InitialisePage();

			_filterScheduler = BgWorker.GetScheduler(FilterTasks);

			// The text is stored right away, but FilterTasks reads Page.Search.Text again when it
			// runs.
			Page.Search.Set(SearchText, null, null, null, text =>
			{
				SearchText = text;
				_filterScheduler.Schedule(FILTER_DELAY_MS);
			});

			Page.ClaimedStatusSelector.Set(selectedIndex: SelectedStatusIndex,
				itemsFn: v => GetChoices(),
				selectionChanged: (idx, sel) =>
				{
					// The callback's arguments are unused, because FilterTasks reads SelectedIndex
					// from the control itself.
					_filterScheduler.Schedule(FILTER_DELAY_MS);
				});

			Page.TaskList.Set(GetTaskListItem, TaskItemTapped, visibleFn: v => Model.HasValues());

			// The empty placeholder needs a non-null, empty Model, so it stays hidden until a
			// filter run has produced a list.
			Page.EmptyList.Set(visibleFn: v => Model != null && Model.Count == 0);
			Page.EmptyList.Title.Text = T.TasksNotFound;
			Page.EmptyList.Icon.Icon = SystemIcon.Documents.ToString();
		}

		public void FilterTasks()
		{
			SearchText = Page.Search.Text ?? string.Empty;
			SelectedStatusIndex = Page.ClaimedStatusSelector.SelectedIndex;
			var choices = GetChoices();
			// Choice 0 has empty text, so HasValue fails and no status filter applies. For
			// example, index 2 keeps only tasks whose ClaimedStatus equals the Assigned string.
			SelectedStatus = choices[SelectedStatusIndex].Text;

			// Each run replaces Model with a new list rather than clearing the old one.
			Model = new List<Models.Task>();

			var tasks = Models.Task.GetTasks(true);

			if (tasks != null && tasks.Count > 0)
			{
				foreach (var task in tasks)
				{
					// Both tests must pass. The search is a case-insensitive substring match on
					// task.ToString(), so "pump" matches a task that renders as "Check Pump\n...".
					if ((!SelectedStatus.HasValue() || task.ClaimedStatus.Equals(SelectedStatus))
						&& (!SearchText.HasValue() || task.ToString().ToLower().Contains(SearchText.ToLower())))
					{
						// A task with no icon gets the Flag icon, which modifies the object
						// returned by GetTasks.
						if (string.IsNullOrEmpty(task.Icon))
							task.Icon = SystemIcon.Flag.ToString();

						Model.Add(task);
					}
				}
			}

			Page.TaskList.ReloadData(Model);

			SetNavBar();

			Page.UpdateUI(false);
		}

		public List<VPickerItem> GetChoices()
		{
			var choices = new List<VPickerItem>()
			{
				new VPickerItem() { Index = 0, Text = string.Empty },
				new VPickerItem() { Selected = false, Index = 1, Text = AppStrings.Current.Unclaimed },
				new VPickerItem() { Selected = false, Index = 2, Text = AppStrings.Current.Assigned },
				new VPickerItem() { Selected = false, Index = 3, Text = AppStrings.Current.Overdue },
				new VPickerItem() { Selected = false, Index = 4, Text = AppStrings.Current.Started }
			};

			// An index outside 0 to 4 throws here.
			choices[SelectedStatusIndex].Selected = true;
			return choices;
		}

		#endregion


		#region Event handlers

		private VListItem GetTaskListItem(int position)
		{
			// A missing model or an out-of-range position gives an empty row instead of throwing.
			if (Model == null || position < 0 || position >= Model.Count || position < 0)
				return new VListItem();

			var task = Model[position];

			// The first line of ToString becomes the title, and the remaining lines, rejoined with
			// newlines and with the trailing one trimmed, become the subtitle. "A\nB\nC" gives
			// title "A" and subtitle "B\nC"; a one-line task gives an empty subtitle.
			string[] lines = task.ToString().Split('\n');
			string subtitle = "";
			int i;

			for (i = 1; i < lines.Length; i++)
			{
				subtitle += lines[i] + "\n";
			}
			if (subtitle.Length > 0)
				subtitle = subtitle.Substring(0, subtitle.Length - 1);

			VListItem li = new VListItem();
			// Overdue tasks show the overdue colour on the icon, title and subtitle.
			li.Thumb.Set(task.Icon, iconTint: task.IsOverdue ? VirtualUI.S.Color_Overdue : null);
			li.TitleLeft.Set(lines[0], fontStyle: FontStyle.Bold, fontColor: task.IsOverdue ? VirtualUI.S.Color_Overdue : VirtualUI.S.Color_TextDark);
			li.SubLeft.Set(subtitle, fontSize: VirtualUI.S.FontSize_S, maxLines: 2, fontColor: task.IsOverdue ? VirtualUI.S.Color_Overdue : VirtualUI.S.Color_TextLight);
			li.ThumbRight.Set(SystemIcon.Forward.ToString(), 16, iconTint: VirtualUI.S.Color_TextLight);
			li.TitleRight.Set(task.ClaimedStatus, fontStyle: FontStyle.Bold, fontColor: task.ClaimedColour);
			li.Flex.AlignItems = FlexAlign.Center;
			
			li.ResolveExcludeds();
			return li;
		}

		protected override void SetNavBar()
		{
			base.SetNavBar();

			// The Map button appears only if some task has both a non-zero latitude and a non-zero
			// longitude, so a coordinate of exactly 0 counts as missing. The pins are built from
			// Model when the button is tapped, using the same test.
			if (Model?.Count(t => t.CompleteAtLat != 0 && t.CompleteAtLon != 0) > 0)
			{
				Page.NavBar.RightBtn0.Visible = true;
				Page.NavBar.RightBtn0.Text = T.Map;
				Page.NavBar.RightBtn0.ApplyDesignStyle(VirtualUI.P.Config.NavStyle);
				Page.NavBar.RightBtn0.Tapped = () =>
				{
					var pins = new List<GeoPosition>();
					foreach (var task in Model)
					{
						if (task.CompleteAtLat != 0 && task.CompleteAtLon != 0)
						{
							pins.Add(new GeoPosition()
							{
								Latitude = task.CompleteAtLat,
								Longitude = task.CompleteAtLon,
								Title = task.CompleteAtText,
								Subtitle = task.CompleteByText
							});
						}
					}

					AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.MapDisplay, pins, T.Tasks, true));
				};
			}
		}

		public override void OnResume()
		{
			// Prevent visuals being updated during init phase, to ensure OnResume only updates visuals once
			IsReady = false;
			base.OnResume();

			// Filtering runs synchronously here while IsReady is false.
			FilterTasks();

			// Resume normal visual updates
			IsReady = true;
		}

		public void TaskItemTapped(VListView v, int position)
		{
			if (Model == null || position < 0 || Model.Count <= position)
				return;

			var task = Model[position];
			if (task == null)
				return;

			// Reload from db to ensure status is correct, even if this item is not current
			var dbTask = Models.Task.Get(task.Id);
			// If the task no longer exists, an alert is shown and OnResume refilters the list, so
			// the stale row is dropped.
			if (dbTask == null)
			{
				ShowAlert(T.TaskNoLongerAvailable);
				OnResume();
				return;
			}

			AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.TaskDetail, dbTask.Id));
		}

		#endregion

		public override void Dispose()
		{
			// The scheduler is disposed and cleared before the base disposal runs.
			_filterScheduler?.Dispose();
			_filterScheduler = null;

			base.Dispose();
		}
	}
}
