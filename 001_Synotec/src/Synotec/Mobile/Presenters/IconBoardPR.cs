/*
 * Presents an icon board screen by loading it by id, building grid and tray buttons from its
 * layout, and, on the start screen, filling a task summary panel and a battery banner. OnResume
 * reloads the latest stored screen, rebuilds both design lists and then redraws icons, tray, task
 * panel and banner; a successful reload also ends in OnResume. Each button captures its index into
 * the design list built by the same refresh, and a tap resolves that index through RunInteraction
 * against _iconDesigns or _trayDesigns. Title and badge texts are evaluated against EvalContext
 * while the buttons are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using NRosa.Core;
using NRosa.Core.Model.Condition;
using NRosa.Xpath;
using ServiceStack;
using ScreenDesignUtils = Synotec.Mobile.UI.ScreenDesignUtils;

namespace Synotec.Mobile.Presenters
{
	public class IconBoardPR : ScreenPresenterBase<IconBoardScreen, Pages.IconBoardVPage>
	{
		/// <summary>
		/// Grid and tray controls for the current refresh, replaced on every resume. Button taps
		/// index into these lists.
		/// </summary>
		private List<IconBoardDesignControl> _iconDesigns;
		private List<IconBoardDesignControl> _trayDesigns;
		
		public IconBoardPR()
		{
		}
		
		protected override void InitialiseModel(object[] parameters)
		{
			base.InitialiseModel(parameters);
			// Cleared first so that an empty id leaves no screen from an earlier initialisation.
			Model = null;

			// The first parameter must be a boxed Guid; any other type throws
			// InvalidCastException.
			var id = (Guid)parameters[0];

			if (id != Guid.Empty)
			{
				Model = Screen.Get<IconBoardScreen>(id);
			}
		}

		protected override void InitialisePage()
		{
			base.InitialisePage();
			
			var page = Page;
			
			// The tray is visible only while it holds at least one button.
			page.TrayIcons.VisibleFn = v => Page.TrayIcons.Count > 0;
			page.TasksLayout.Tapped = () => AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Tasks));
			page.BatteryBanner.Tapped = () => BatteryBannerTapped();
			SetTasksLayout();
			SetBatteryBannerLayout();
		}

		protected override ScreenDesignControlBase GetNavBarDesign() => Model?.Layout?.GetTitleBar();

		protected override void InitialiseNavBar()
		{
			base.InitialiseNavBar();
			
			if (IsStartScreen)
			{
				VPage.NavBar.SyncStatusBanner.Excluded = false;
			}
			
			var titleBar = GetNavBarDesign();
			
			if (titleBar != null)
			{
				// Legacy title bars put the left button 0 design on LeftBtn1 and have no second
				// left button.
				if (UseLegacyTitleBar)
				{
					if (titleBar.TitleLeftBtn0 != null)
					{
						// Text functions re-evaluate the title against EvalContext each time the
						// nav bar reads them.
						Page.NavBar.LeftBtn1.TextFn = v => titleBar.TitleLeftBtn0.GetTitleText(EvalContext);
					}

					if (titleBar.TitleRightBtn0 != null)
					{
						Page.NavBar.RightBtn0.TextFn = v => titleBar.TitleRightBtn0.GetTitleText(EvalContext);
					}

					if (titleBar.TitleRightBtn1 != null)
					{
						Page.NavBar.RightBtn1.TextFn = v => titleBar.TitleRightBtn1.GetTitleText(EvalContext);
					}
				}
				else
				{
					if (titleBar.TitleLeftBtn0 != null)
					{
						Page.NavBar.LeftBtn0.TextFn = v => titleBar.TitleLeftBtn0.GetTitleText(EvalContext);
					}

					if (titleBar.TitleLeftBtn1 != null)
					{
						Page.NavBar.LeftBtn1.TextFn = v => titleBar.TitleLeftBtn1.GetTitleText(EvalContext);
					}

					if (titleBar.TitleRightBtn0 != null)
					{
						Page.NavBar.RightBtn0.TextFn = v => titleBar.TitleRightBtn0.GetTitleText(EvalContext);
					}

					if (titleBar.TitleRightBtn1 != null)
					{
						Page.NavBar.RightBtn1.TextFn = v => titleBar.TitleRightBtn1.GetTitleText(EvalContext);
					}
				}
			}
		}

		protected override bool ReloadInternal(bool callerIsBackground, bool force)
		{
			if (!base.ReloadInternal(callerIsBackground, force))
			{
				return false;
			}

			// The full refresh runs only when the base reload reports success.
			OnResume();

			return true;
		}
		
		public override void OnResume()
		{
			// IsReady returns to true only when OnResumeInternal completes, while the finally
			// block clears the busy indicator even if an exception escapes.
			IsReady = false;
			SetBusy(true, VirtualUI.T.Loading);
			
			try
			{
				base.OnResume();
				OnResumeInternal();
			}
			finally
			{
				SetBusy(false);
			}
		}

		private void OnResumeInternal()
		{
			if (Model != null)
			{
				// Swaps in the latest stored version for the same screen key, so screen edits
				// appear after a resume.
				Model = Screen.GetLatest<IconBoardScreen>(Model.ScreenKey);
			}
			
			// Both lists are non-null from here on, even when there is no model or layout.
			_iconDesigns = new List<IconBoardDesignControl>();
			_trayDesigns = new List<IconBoardDesignControl>();
			
			if (Model?.Layout != null)
			{
				_iconDesigns = Model.Layout.Controls.Where(w => w.Type == IconBoardControlType.iconItem).ToList();
				_trayDesigns = Model.Layout.Controls.Where(w => w.Type == IconBoardControlType.trayItem).ToList();
			}

			var titleBar = GetNavBarDesign() as IconBoardDesignControl;
			
			// With no icon-board title bar, or with AutoIcons set, the icons from
			// Screen.GetAllAsIcons (for this screen's id, or Guid.Empty without a model) and from
			// every document definition are appended after the layout's own icons.
			if (titleBar == null || titleBar.AutoIcons)
			{
				var screenIcons = Screen.GetAllAsIcons(Model != null ? Model.Id : Guid.Empty);
				_iconDesigns.AddRange(screenIcons);
			
				var docIcons = DocDefinition.GetAllAsIcons();
				_iconDesigns.AddRange(docIcons);
			}
			
			// The configured colour only fills backgrounds that are empty or "transparent".
			// BackCompat runs first so IconBtn exists before it is read.
			if (AppConfig.Provider?.Config?.IconColor.HasValue() == true)
			{
				if (_iconDesigns != null && _iconDesigns.Count > 0)
				{
					_iconDesigns.ForEach(c =>
					{
						BackCompat(c);
						if (string.IsNullOrEmpty(c.IconBtn.BgColor) || c.IconBtn.BgColor == "transparent")
						{
							c.IconBtn.BgColor = VirtualUI.P.Config.IconColor;	
						}
					});
				}
				
				if (_trayDesigns != null && _trayDesigns.Count > 0)
				{
					_trayDesigns.ForEach(c =>
					{
						BackCompat(c);
						if (string.IsNullOrEmpty(c.IconBtn.BgColor) || c.IconBtn.BgColor == "transparent")
						{
							c.IconBtn.BgColor = VirtualUI.P.Config.IconColor;	
						}
					});
				}
			}

			// An XPathException raised while evaluating titles or badges becomes a critical error;
			// other exceptions propagate to OnResume.
			try
			{
				SetIcons();
				SetTrayIcons();
				SetTasksLayout();
				SetBatteryBannerLayout();
				Page.UpdateUI();
			}
			catch (XPathException ex)
			{
				ShowCriticalError(ex.Message, ex);
			}
			IsReady = true;
		}

		public int MaxIconsPerRow { get; private set; }
		
		private void SetIcons()
		{
			const int iconsPerRow = 3;
			MaxIconsPerRow = iconsPerRow;
			
			// Four to six icons use two per row, giving two or three even rows; any other count
			// uses three.
			if (_iconDesigns.Count >= 4 && _iconDesigns.Count <= 6)
			{
				MaxIconsPerRow = iconsPerRow - 1;
			}
			
			Page.Icons.Clear();
			var iconColCnt = 0;
			
			foreach (var ctrl in _iconDesigns)
			{
				BackCompat(ctrl);
				
				if (!CanDisplayButton(ctrl.IconBtn))
				{
					continue;
				}
				
				// This is the index in the full design list, not the count of displayed icons, so
				// skipped controls leave gaps and taps still reach the right control.
				var iconIdx = _iconDesigns.IndexOf(ctrl);
				var title = ctrl.IconBtn.GetTitleText(EvalContext);

				var view = new VBadgeButton
				{
					Flex =
					{
						WidthFn = () => Math.Min((VirtualUI.D.IsTablet ? 96 : 48) * 2.5f, VirtualUI.D.ScreenWidth / MaxIconsPerRow - 20),
						Margin = new FlexSpacing(10, 30, 10, 40)
					},
					Text = title,
					TextAlign = Align.Middle,
					MaxLines = VirtualUI.D.IsWide ? 3 : 5,
					FontColor = ctrl.IconBtn.Style.Color,
					FontStyle = ctrl.IconBtn.Style.ToVTextStyle(),
					FontSize = VirtualUI.S.FontSize_S,
					IconTint = ctrl.IconBtn.BgColor,
					Icon = ctrl.IconBtn.Icon,
					IconPosition = Position.Top,
					IconSize = VirtualUI.S.ThumbSize,
					Index = iconIdx,
					TappedThrottleTimeoutMsOverride = 1000,
					Tapped = () => IconTapped(iconIdx)
				};

				// System and screen icon names are stored with a "Screen_" prefix in the icon set.
				if (view.Icon.In(CommonConstants.SystemAndScreenIcons))
				{
					view.Icon = "Screen_" + view.Icon;
				}

				// An explicit badge design wins. Otherwise, when draft badges are enabled and the
				// icon opens a screen, the badge shows the number of incomplete entries for that
				// form key.
				if (ctrl.BadgeBtn != null)
				{
				  	if (CanDisplayButton(ctrl.BadgeBtn))
					{
						view.BadgeText = ctrl.BadgeBtn.GetTitleText(EvalContext);
						view.BadgeFontStyle = ctrl.BadgeBtn.Style.ToVTextStyle();
						view.BadgeFontColor = ctrl.BadgeBtn.Style.Color;
						view.BadgeBgColor = ctrl.BadgeBtn.BgColor;
					}
				}
				else
				{
					if (VirtualUI.P.Config.ShowDraftBadges)
					{
						var interaction = ctrl.IconBtn.Interaction;
						
						if (interaction != null && interaction.InteractionType == InteractionType.OpenScreen)
						{
							var drafts = FormEntry.GetForFormKey(interaction.GetOpenKey(), isComplete: false);

							if (drafts != null && drafts.Count > 0)
							{
								view.BadgeText = drafts.Count.ToString();
								view.BadgeFontStyle = FontStyle.Normal;
								view.BadgeFontColor = "#FFFFFF";
								view.BadgeBgColor = VirtualUI.S.Color_TextDark;
							}
						}
					}
				}
				
				Page.Icons.Add(view);

				++iconColCnt;
				// A full-width, zero-height layout after every MaxIconsPerRow displayed icons
				// forces a new row. For example, five icons with two per row break after the
				// second and fourth.
				if (iconColCnt >= MaxIconsPerRow)
				{
					iconColCnt = 0;
					Page.Icons.Add(new VLayout { Flex = { Width = 1f, Height = 0f } });
				}
			}
		}

		private void SetTrayIcons()
		{
			Page.TrayIcons.Clear();
			
			if (_trayDesigns == null)
			{
				return;
			}
			
			foreach (var ctrl in _trayDesigns)
			{
				BackCompat(ctrl);
				
				if (!CanDisplayButton(ctrl.IconBtn))
				{
					continue;
				}
				
				// This index keeps gaps for hidden controls, matching the lookup in
				// TrayIconTapped.
				var iconIdx = _trayDesigns.IndexOf(ctrl);
				
				var button = new VBadgeButton
				{
					Flex = new FlexSettings
					{
						Margin = FlexExtensions.LeftRight(5, 0),
						MinWidthFn = () => VirtualUI.D.ScreenWidth / 4
					},
					Name = $"TrayIcon{iconIdx}",
					Text = ctrl.IconBtn.GetTitleText(EvalContext),
					Size = Size.Small,
					FontStyle = ctrl.IconBtn.Style.ToVTextStyle(),
					IconTint = ctrl.IconBtn.BgColor,
					Icon = ctrl.IconBtn.Icon,
					IconSize = VirtualUI.S.IconSmall,
					IconPosition = Position.Top,
					Index = iconIdx,
					TappedThrottleTimeoutMsOverride = 1000,
					Tapped = () => TrayIconTapped(iconIdx)
				};
				
				if (ctrl.BadgeBtn != null && CanDisplayButton(ctrl.BadgeBtn))
				{
					button.BadgeText = ctrl.BadgeBtn.GetTitleText(EvalContext);
					button.BadgeFontStyle = ctrl.BadgeBtn.Style.ToVTextStyle();
					button.BadgeFontColor = ctrl.BadgeBtn.Style.Color;
					button.BadgeBgColor = ctrl.BadgeBtn.BgColor;
				}
				
				Page.TrayIcons.Add(button);
			}
		}
		
		/// <summary>
		/// For App versions &lt; 10.1.1....
		/// </summary>
		private void BackCompat(IconBoardDesignControl ctrl)
		{
			// Only fills IconBtn when it is missing, building it from the deprecated title, icon
			// and interaction with dark, bold, medium text. Repeat calls change nothing.
			if (ctrl.IconBtn != null)
			{
				return;
			}
			
			ctrl.IconBtn = new ScreenDesignButton
			{
				Title = ctrl.DeprecatedIconTitle,
				Style = new ScreenDesignFontStyle
				{
					Color = VirtualUI.S.Color_TextDark,
					Size = ScreenDesignFontSize.Medium,
					Decor = ScreenDesignFontDecor.Bold
				},
				Icon = ctrl.DeprecatedDisplayIcon,
				Interaction = ctrl.DeprecatedInteraction
			};
		}
		
		public void IconTapped(int idx) => RunInteraction(idx, _iconDesigns);
		
		public void TrayIconTapped(int idx) => RunInteraction(idx, _trayDesigns);
		
		private void RunInteraction(int idx, List<IconBoardDesignControl> controls)
		{
			// An index outside the current list, for example after a refresh shrank it, is
			// ignored.
			if (idx < 0 || idx >= controls.Count)
			{
				return;
			}

			var button = controls[idx].IconBtn;

			if (button == null)
			{
				return;
			}

			// A non-empty result from the interaction is shown as an alert and triggers a full
			// refresh.
			RunInteraction(button, result =>
			{
				if (result.HasValue())
				{
					ShowAlert(result);
					OnResume();
				}
			});
		}

		private void SetTasksLayout()
		{
			// Hidden by default. The panel is only filled on the start screen when task status is
			// not turned off.
			Page.TasksLayout.Visible = false;
			
			if (!IsStartScreen || VirtualUI.P.Config.HideTaskStatus)
			{
				return;
			}
			
			var tasks = Task.GetTasks(activeOnly: true);
			var countDue = 0;
			var countOverdue = 0;
			var alertConfig = AppConfig.Provider.Config.InfoAlertConfig ?? new InfoAlertConfig();
			// Picks the key for the Title and Subtitle dictionaries: "eng" for an empty or
			// "english" language, otherwise the language name in lower case.
			var lang = VirtualUI.T.GetLanguage().IsNullOrEmpty() || VirtualUI.T.GetLanguage().EqualsIgnoreCase("english") 
				? "eng" : VirtualUI.T.GetLanguage().ToLower();
			// Both counts skip completed tasks even though only active tasks were fetched; a null
			// task list gives 0 and 0.
			countDue = tasks?.Count(t => t.Status != TaskStatus.Completed) ?? 0;
			countOverdue = tasks?.Count(t => t.Status != TaskStatus.Completed && t.IsOverdue) ?? 0;
			var nextTask = tasks?.FirstOrDefault();
			var ec = new EvaluationContext(true);
			// An empty formula returns the default. With replaceEvals, embedded expressions in the
			// text are substituted; without it, the whole string is evaluated as one expression.
			// Any exception shows an alert and returns the default.
			string Eval(string eval, string defaultVal, bool replaceEvals = true)
			{
				try
				{
					if (eval.IsNullOrEmpty())
					{
						return defaultVal;
					}

					return replaceEvals 
						? FormulaUtils.ReplaceEvals(ec, eval) : FormulaUtils.EvalExpression(ec, eval);
				}
				catch
				{
					ShowAlert("Info Alert Formula failed to evaluate. Default value has been set.");
					return defaultVal;
				}
			}
			
			// The visibility formula is evaluated as a whole expression. Anything that does not
			// parse as a bool, such as "yes", leaves the panel visible, while "false" hides it.
			Page.TasksLayout.Visible = alertConfig.Visibility.HasValue() 
			                           && bool.TryParse(Eval(alertConfig.Visibility, "true", false), out var vis)
				? vis : true;
			// Colours starting with "#" are used as literals; anything else is evaluated as a
			// formula, with the style default as fallback.
			Page.TasksLayout.BgColor = alertConfig.BackgroundColor.StartsWith("#") 
				? alertConfig.BackgroundColor : Eval(alertConfig.BackgroundColor, VirtualUI.S.Color_QuestionTextBg, false);
			// A missing language entry leaves titleEval null, so Eval returns the built-in text:
			// the singular message for one task, otherwise the count formatted into
			// TasksOutstanding.
			alertConfig.Title.TryGetValue(lang, out var titleEval);
			Page.TasksTitle.FontSize = ScreenDesignUtils.ToTextSize(alertConfig.TitleStyle);
			Page.TasksTitle.FontStyle = ScreenDesignUtils.ToVTextStyle(alertConfig.TitleStyle);
			Page.TasksTitle.Text = Eval(titleEval, countDue == 1 ? VirtualUI.T.TaskOutstanding 
				: string.Format(VirtualUI.T.TasksOutstanding, countDue));
			Page.TasksTitle.FontColor = alertConfig.TitleStyle.Color.StartsWith("#") 
				? alertConfig.TitleStyle.Color : Eval(alertConfig.TitleStyle.Color, VirtualUI.S.Color_TextDark, false);
			alertConfig.Subtitle.TryGetValue(lang, out var subtitleEval);
			Page.TasksDetails.FontSize = ScreenDesignUtils.ToTextSize(alertConfig.SubtitleStyle, AppConfig.Styles.FontSize_M - 2);
			Page.TasksDetails.FontStyle = ScreenDesignUtils.ToVTextStyle(alertConfig.SubtitleStyle);
			// Overdue tasks take priority. Otherwise the detail names the complete-by time of the
			// first returned task, which is null when there are none.
			Page.TasksDetails.Text = Eval(subtitleEval, countOverdue > 0 
				? string.Format(VirtualUI.T.Overdues, countOverdue): string.Format(VirtualUI.T.NextDue, nextTask?.CompleteByTimeText));
			Page.TasksDetails.FontColor = alertConfig.SubtitleStyle.Color.StartsWith("#") 
				? alertConfig.SubtitleStyle.Color : Eval(alertConfig.SubtitleStyle.Color, VirtualUI.S.Color_TextMediumDark, false);
			Page.TasksIcon.Set(string.Empty);
			Page.TasksIcon.Set(alertConfig.Icon);
			// The interaction value is evaluated when the panel is tapped, not when it is built,
			// and the current title text is passed along.
			Page.TasksLayout.Tapped = () => RunInteraction(alertConfig.Interaction,
				alertConfig.Interaction.InteractValue.HasValue() ? Eval(alertConfig.Interaction.InteractValue, alertConfig.Interaction.InteractValue) : null, Page.TasksTitle.Text);
		}

		private void SetBatteryBannerLayout()
		{
			Page.BatteryBanner.Visible = false;

			if (IsStartScreen)
			{
				var banner = Page.BatteryBanner;

				// Shown only on Android below OS version 34 when battery use is restricted. A
				// non-numeric version gives null, and null < 34 is false, which hides the banner.
				banner.Visible = VirtualUI.D.OS == DeviceOS.Android
				                 && AppConfig.DeviceInfo.OSVersion.ToIntOrNull() < 34
				                 && !AppConfig.DeviceInfo.IsBatteryUnrestricted
				                 && !"APPRAZR".FastEqualsIgnoreCase("exampleclient");
			}
		}

		private void BatteryBannerTapped()
		{
			Page.Dialog.Title = VirtualUI.T.ImproveBgUploading;
			Page.Dialog.Message = AppConfig.DeviceInfo.GetBatteryMessage();
			Page.Dialog.Option1 = VirtualUI.T.AppSettings;
			Page.Dialog.Option2 = VirtualUI.T.Cancel;
			Page.Dialog.OptionSelected = option =>
			{
				// Option 0 is the app settings choice and opens the battery optimisation view;
				// Cancel does nothing.
				if (option == 0)
				{
					AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtAndroidBatteryOptimization));
				}
			};
			Page.Dialog.Show();
		}
	}
}
