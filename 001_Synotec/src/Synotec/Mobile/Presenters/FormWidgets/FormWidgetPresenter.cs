/*
 * Holds the base presenter logic for a single form question. The constructor caches visible,
 * enabled and valid flags from the parent's form controller. InitialiseView builds the view V,
 * wires its text, visibility and padding callbacks to those flags, and registers the presenter
 * with the prompt so it receives state changes. Change notifications arrive through the
 * IQuestionWidget RefreshWidget, which updates the cached flags and redraws. Answers move the
 * other way: HandleAnswerChangedOnBgWorker takes the subclass's GetAnswer result and saves it
 * through the parent, normally on the parent's background worker. Dispose unregisters the
 * presenter from the prompt.
 */
using System;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Formmanager.View;
using NRosa.Form.Api;
using Synotec.Mobile.Presenters.Widgets;
using NRosa.Core;
using Synotec.Common;
using ServiceStack;
using Synotec.Common.Utils;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.Presenters.FormWidgets
{
	/// <summary>
	/// Lets callers work with any question presenter without knowing its view type V.
	/// </summary>
	public interface IFormWidgetPresenter
	{
		IAnswerData GetAnswer();
		void ClearAnswer();
		FormVWidget GetVWidget();
		string GetTitle();
		void HandleAnswerChangedOnBgWorker(bool updateUI = true, bool forceTrigger = false, bool? validateConstraintsInline = null, bool showConstraintMessage = true, bool runInline = false, bool clearHotData = false);

		bool IsFilteringData { get; }

		FormEntryPrompt Model { get; }
		int RepeatCount { get; }
		void Initialise();
		void Dispose();
	}

	/// <summary>
	/// The new() constraint is required because InitialiseView constructs the view with new V.
	/// </summary>
	public abstract class FormWidgetPresenter<V> : WidgetPresenterBase<FormEntryPrompt, V, FormPR>, IFormWidgetPresenter, IQuestionWidget where V : FormVWidget, new()
	{
		#region Settings

		protected int _QuestionFontSize_M;
		protected int _HelpFontSize_M;
		protected int _AnswerFontSize;
		#endregion

		/// <summary>
		/// These flags back the view callbacks IsVisible and IsEnabled and the validation colour.
		/// They change only in the constructor, in Validate and in RefreshWidget.
		/// </summary>
		protected bool _isModelVisible;
		protected bool _isModelEnabled;
		protected bool _isModelValid;

		public abstract IAnswerData GetAnswer();

		public abstract void ClearAnswer();

		protected FormWidgetPresenter(FormEntryPrompt model, FormPR parent)
			: base(model, parent)
		{
			_QuestionFontSize_M = VirtualUI.S.FontSize_M;
			_HelpFontSize_M = VirtualUI.S.FontSize_S;
			_AnswerFontSize = VirtualUI.S.FontSize_M;

			_isModelValid = true;
			// A question is enabled exactly when the controller does not report its index as
			// read-only.
			_isModelEnabled = !Parent.FormController.IsIndexReadonly(Model.FormIndex);
			_isModelVisible = Parent.FormController.IsIndexRelevant(Model.FormIndex);
		}

		protected override void InitialiseView()
		{
			// VView is assigned before CreateLayout runs, so later steps reach the same instance
			// through VView.
			var v = VView = new V
			{
				Name = Model.DataName
			};

			v.CreateLayout(DisplayType);

			v.VisibleFn = IsVisible;
			v.BgColor = Model.BgColor;
			// The padding is a function, so it is re-evaluated on layout. It gives a top of 10 and
			// a bottom of 10, or a bottom of 0 when the background is "transparent".
			v.QuestionLayout.Flex.PaddingFn = () => FlexExtensions.TopBottom(10, TransparentBackground ? 0 : 10);

			if (Model.LongTextRaw.HasValue())
			{
				// The title is recomputed on each update, so a change in required state or text
				// shows up when RefreshWidget redraws the title.
				v.TitleText.TextFn = _ => GetTitle();
				v.TitleText.ApplyDesignStyle(Model.LabelStyle, _QuestionFontSize_M, offset: 2);
			}
			else
			{
				v.TitleText.Excluded = true;
			}

			if (Model.HelpTextRaw.HasValue())
			{
				v.HelpText.TextFn = _ => Model.HelpText;
				v.HelpText.ApplyDesignStyle(Model.HintStyle, _HelpFontSize_M, offset: 1);
			}
			else
			{
				v.HelpText.Excluded = true;
			}

			// In vertical layout the question column takes 0.6 of the width on wide devices and
			// 0.5 otherwise. AnswerWidth uses the remainder.
			if (DisplayType == WidgetDisplayType.Vertical)
				v.QuestionLayout.Flex.Width = VirtualUI.D.IsWide ? 0.6f : 0.5f;

			// ensure widget is registered to receive updates
			Model.Register(this);
		}

		public FormVWidget GetVWidget()
		{
			return (FormVWidget)VView;
		}

		public string GetTitle()
		{
			if (Model != null)
			{
				// Required questions get a trailing asterisk, so "Name" becomes "Name *".
				return (Model.IsRequired) ? $"{Model.LongText} *" : Model.LongText;
			}

			return string.Empty;
		}

		/// <summary>
		/// Counts the elements under the same parent that share this question's name after
		/// FormulaUtils.RemoveInternal. It returns 0 when Model is null.
		/// </summary>
		public int RepeatCount => Model?.mTreeElement.Parent.GetChildrenWithName(FormulaUtils.RemoveInternal(Model.DataName)).Count ?? 0;

		protected virtual bool IsVisible(VVisualElement v)
		{
			return _isModelVisible;
		}

		protected virtual bool IsEnabled(VVisualElement v)
		{
			return _isModelEnabled;
		}

		protected virtual Size ButtonSize => DisplaySmall ? Size.Small : Size.Medium;

		/// <summary>
		/// Small sizing applies only to vertical or flow layouts on devices that are not tablets.
		/// </summary>
		protected virtual bool DisplaySmall => ((DisplayType == WidgetDisplayType.Vertical || DisplayType == WidgetDisplayType.FlowLayout) && VirtualUI.D.IsTablet == false);

		protected virtual WidgetDisplayType DisplayType
		{
			get
			{
				if (Model == null)
					return WidgetDisplayType.Vertical;

				// A flow layout takes precedence over the horizontal layout check.
				if (Model.Question.FlowLayout != null)
					return WidgetDisplayType.FlowLayout;
				else if (Model.LayoutHorizontal(VirtualUI.D.IsTablet))
					return WidgetDisplayType.Horizontal;
				else
					return WidgetDisplayType.Vertical;
			}
		}

		protected float AnswerWidth
		{
			// For example, a question column width of 0.6 leaves 0.4 for the answer.
			get { return 1.0f - VView.QuestionLayout.Flex.Width; }
		}

		protected virtual CornerRadius ControlRadius(int? radius = null, bool? topLeft = null, bool? topRight = null, bool? bottomLeft = null, bool? bottomRight = null)
		{
			// Explicit arguments override the defaults. Bottom corners are rounded by default. Top
			// corners are rounded for vertical or flow layouts, when the view has no header text,
			// or when the background is transparent.
			return new CornerRadius(
				radius: radius ?? VirtualUI.S.CornersRadiusSize,
				topLeft: topLeft ?? (DisplayType == WidgetDisplayType.Vertical || DisplayType == WidgetDisplayType.FlowLayout || (VView as FormVWidget)?.HasHeaderText == false || TransparentBackground), //top
				topRight: topRight ?? (DisplayType == WidgetDisplayType.Vertical || DisplayType == WidgetDisplayType.FlowLayout || (VView as FormVWidget)?.HasHeaderText == false || TransparentBackground),//top
				bottomLeft: bottomLeft ?? true, //bottom
				bottomRight: bottomRight ?? true//bottom
			);
		}

		/// <summary>
		/// True only when the view exists and its BgColor is exactly "transparent".
		/// </summary>
		protected bool TransparentBackground => this.VView != null && this.VView.BgColor == "transparent";

		public virtual void Validate()
		{
			if (Model == null || Parent == null)
				return;

			if (Parent != null)
			{
				// A valid result restores the normal background. An invalid result changes the UI
				// and shows a message only in inline validation mode; otherwise only the flag is
				// updated.
				var result = Parent.ValidateAnswer(Model.FormIndex, GetAnswer());
				_isModelValid = result == AnswerValidationResult.OK;

				if (_isModelValid)
				{
					SetUIValidationState();
				}
				else if (ValidateConstraintsInline)
				{
					Parent.ShowConstraintMessage(Parent.FormController.GetQuestionPrompt(Model.FormIndex), result);
					SetUIValidationState();
				}
			}
		}

		protected virtual bool ValidateConstraintsInline
		{
			// Evaluates to false when there is no current page.
			get { return Parent.FormController.CurrentPage?.ValidationMode == ValidationMode.Inline; }
		}

		public void HandleAnswerChangedOnBgWorker(bool updateUI = true, bool forceTrigger = false, bool? validateConstraintsInline = null, bool showConstraintMessage = true, bool runInline = false, bool clearHotData = false)
		{
			// With runInline the save runs on the calling thread instead of going through the
			// background worker.
			if (runInline)
			{
				HandleAnswerChangedInternal(updateUI, forceTrigger, validateConstraintsInline, showConstraintMessage, clearHotData);
				return;
			}

			// When Parent is null the answer is not saved.
			Parent?.BgWorker.QueueOrRunIfAlreadyOnBgThread(() =>
				HandleAnswerChangedInternal(updateUI, forceTrigger, validateConstraintsInline, showConstraintMessage, clearHotData)
			);
		}

		private void HandleAnswerChangedInternal(bool updateUI, bool forceTrigger, bool? validateConstraintsInline, bool showConstraintMessage, bool clearHotData)
		{
			if (Model == null)
				return;

			// IgnoreDataChange is true only while SaveAnswer runs.
			IgnoreDataChange = true;
			// A null validateConstraintsInline falls back to the current page's validation mode.
			Parent.SaveAnswer(GetAnswer(), Model.FormIndex, validateConstraintsInline ?? ValidateConstraintsInline, forceTrigger, showConstraintMessage);
			IgnoreDataChange = false;

			if (clearHotData)
			{
				EvaluationContext.ClearHotData();
			}

			if (updateUI)
			{
				VView.UpdateUI();
			}
		}

		protected bool IgnoreDataChange { get; set; }

		/// <summary>
		/// Wraps the virtual RefreshWidget so any exception is reported through ShowCriticalError
		/// and does not propagate to the notifier.
		/// </summary>
		void IQuestionWidget.RefreshWidget(FormElementStateChange changeFlag)
		{
			if (Parent == null)
				return;

			try
			{
				RefreshWidget(changeFlag);
			}
			catch (Exception ex)
			{
				Parent?.ShowCriticalError(ex.Message, ex);
			}
		}

		public virtual void RefreshWidget(FormElementStateChange changeFlag)
		{
			if (changeFlag == FormElementStateChange.Relevant)
			{
				_isModelVisible = Parent.FormController.IsIndexRelevant(Model.FormIndex);
				VView.UpdateUI();
			}
			else if (changeFlag == FormElementStateChange.Invalid)
			{
				// Repeated Invalid or Valid notifications return early, so SetUIValidationState
				// runs only when the state actually flips.
				if (_isModelValid == false)
					return;

				_isModelValid = false;
				SetUIValidationState();
			}
			else if (changeFlag == FormElementStateChange.Valid)
			{
				if (_isModelValid == true)
					return;

				_isModelValid = true;
				SetUIValidationState();
			}
			else if (changeFlag == FormElementStateChange.Enabled)
			{
				_isModelEnabled = !Parent.FormController.IsIndexReadonly(Model.FormIndex);
				VView.UpdateUI();
			}
			else if (changeFlag.In(FormElementStateChange.QuestionText, FormElementStateChange.Required))
			{
				VView.TitleText.UpdateUI();
			}
			else if (changeFlag == FormElementStateChange.HintText)
			{
				VView.HelpText.UpdateUI();
			}
		}

		protected virtual void SetUIValidationState()
		{
			// An invalid answer shows the shared validation background; a valid one returns to the
			// question's own BgColor.
			VView.BgColor = _isModelValid ? Model.BgColor : VirtualUI.S.Color_ValidationBg;
		}

		public override string ToString()
		{
			return this.GetType().Name + " - TextID: " + Model?.TextID;
		}

		public virtual bool IsFilteringData { get; protected set; }

		public override void Dispose()
		{
			// The presenter unregisters from the prompt before base disposal, so no further
			// RefreshWidget calls target it.
			Model?.Unregister();
			base.Dispose();
		}

	}

}
