/*
 * Builds a screen page's nav bar from the screen design, runs the interactions behind its buttons,
 * and limits how often background reloads run. A new evaluation context is created when the model
 * is initialised and on every resume; the screen's version and date are stored in it, and button
 * visibility formulas are evaluated against it. SetNavBar fills four button slots from the design,
 * adds default or fallback buttons, and shows each slot whose formula passes. NavBtnTapped maps a
 * tapped slot back to its stored button. Subclasses supply GetNavBarDesign and can override
 * ReloadInternal and PrepareInteraction.
 */
using System;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Utils;
using ServiceStack;

namespace Synotec.Mobile.Presenters;

public abstract class ScreenPresenterBase<M, V> : PagePresenterBase<M, V>, IScreenPresenter
    where M : Screen, new()
    where V : VPage, new()
{
    /// <summary>
    /// Also true when there is no design at all, because the null-conditional then yields null.
    /// </summary>
    public bool UseLegacyTitleBar => GetNavBarDesign()?.TitleLeftBtn1 == null;

    #region Lifecycle

    protected override void InitialiseModel(object[] parameters)
    {
        _evalContext = new EvaluationContext(true);
    }

    public void Reload(bool callerIsBackground, bool force)
    {
        if (callerIsBackground && !force)
        {
            // Throttles only background calls that are not forced. For example, a background call
            // 4 seconds after the last refresh returns without queuing anything.
            if ((CoreTime.UtcNow - _lastRefresh).TotalSeconds < 10)
                return;
        }

        // The timestamp is set before the work is queued, so another background call within 10
        // seconds is skipped even while this reload is still running.
        _lastRefresh = CoreTime.UtcNow;
        BgWorker.Queue(() => ReloadInternal(callerIsBackground, force));
    }

    /// <summary>
    /// The default does nothing, and Reload ignores the returned value.
    /// </summary>
    protected virtual bool ReloadInternal(bool callerIsBackground, bool force)
    {
        return true;
    }

    public override void OnResume()
    {
        // Replaced on every resume, so values stored by an earlier visit do not carry over into
        // formulas.
        _evalContext = new EvaluationContext(true);
        if (Model != null)
        {
            EvalContext.BuiltInValues["screenversion"] = Model.VersionNo.ToString();
            // The last-updated time is converted to UTC before it is formatted as ISO 8601.
            EvalContext.BuiltInValues["screendate"] = DateHelper.To8601DateTime(Model.LastUpdated.ToUniversalTime());
        }

        base.OnResume();
        _lastRefresh = CoreTime.UtcNow;
    }

    #endregion

    #region Nav Bar

    protected override void SetNavBar()
    {
        base.SetNavBar();
        InitialiseNavBar();

        var navBarDesign = GetNavBarDesign();
        Title = navBarDesign?.Title?.GetDefaultText() ?? VirtualUI.P.Name;
        
        // Test screens get a tag suffix: a title "Orders" with no ScreenTitleTestTag becomes
        // "Orders <TEST>". The '<' check stops a tag being added to a title that already has one.
        if (Model != null && Model.Status.In(ScreenStatus.Test, ScreenStatus.TestLocked) && !Title.Contains('<'))
        {
            Title += $" <{Model.ScreenTitleTestTag ?? "TEST"}>";
        }

        // Reset so that buttons from an earlier call are not kept when there is no design.
        _navLeft0 = _navLeft1 = _navRight0 = _navRight1 = null;
        if (navBarDesign != null)
        {
            _navLeft0 = navBarDesign.TitleLeftBtn0;
            // Matching icons get the "Screen_" prefix. This changes the design's own button
            // objects in place.
            if (_navLeft0?.Icon?.In(CommonConstants.SystemAndScreenIcons) == true)
                _navLeft0.Icon = "Screen_" + _navLeft0.Icon;
            _navLeft1 = navBarDesign.TitleLeftBtn1;
            if (_navLeft1?.Icon?.In(CommonConstants.SystemAndScreenIcons) == true)
                _navLeft1.Icon = "Screen_" + _navLeft1.Icon;
            // A left Sync button that forces a sync shows the icon for the last connection
            // instead.
            if (_navLeft1?.Icon == nameof(SystemIcon.Sync))
            {
                if (_navLeft1?.Interaction?.InteractionType == InteractionType.ForceSync)
                {
                    _navLeft1.Icon = AppConfig.DeviceInfo.LastConnectionIcon;
                }
            }

            _navRight0 = navBarDesign.TitleRightBtn0;
            if (_navRight0?.Icon?.In(CommonConstants.SystemAndScreenIcons) == true)
                _navRight0.Icon = "Screen_" + _navRight0.Icon;
            _navRight1 = navBarDesign.TitleRightBtn1;
            if (_navRight1?.Icon?.In(CommonConstants.SystemAndScreenIcons) == true)
                _navRight1.Icon = "Screen_" + _navRight1.Icon;
        }

        // Default sync button, used to fill slot 1 when nothing else does.
        var btnSync = new ScreenDesignButton
        {
            Icon = AppConfig.DeviceInfo.LastConnectionIcon,
            Interaction = new ScreenDesignInteraction { InteractionType = InteractionType.ForceSync }
        };

        // A start screen with no configured buttons gets History, Sync and Settings. History is
        // visible only while the entry-history data source has rows.
        if (IsStartScreen && _navLeft0 == null && _navLeft1 == null && _navRight0 == null && _navRight1 == null)
        {
            _navLeft0 = new ScreenDesignButton
            {
                Icon = nameof(SystemIcon.History),
                Interaction = new ScreenDesignInteraction { InteractionType = InteractionType.OpenScreen, InteractScreen = CommonConstants.SCREEN_ENTRY_HISTORY.ToString() },
                Visibility = $"DSCOUNT('{AppDataSource.ENTRY_HISTORY}') > 0"
            };
            _navLeft1 = btnSync;
            _navRight0 = new ScreenDesignButton
            {
                Icon = nameof(SystemIcon.Settings),
                Interaction = new ScreenDesignInteraction { InteractionType = InteractionType.OpenScreen, InteractScreen = CommonConstants.SCREEN_SETTINGS.ToString() }
            };
        }
        else if (UseLegacyTitleBar)
        {
            // The legacy bar means the design has no TitleLeftBtn1, so slot 1 is empty here. The
            // configured left button moves into it, and a Back button that exits all screens takes
            // slot 0.
            if (((Screen)Model)?.ScreenType != ScreenType.Dynamic)
            {
                _navLeft1 = _navLeft0;
                _navLeft0 = new ScreenDesignButton
                {
                    Icon = nameof(SystemIcon.Back),
                    Interaction = new ScreenDesignInteraction { InteractionType = InteractionType.ExitAllScreens }
                };
            }
        }

        // After this line slot 1 is never null, which the DesignerRev check below depends on.
        if (_navLeft1 == null)
            _navLeft1 = btnSync;

        // Arrangement of old nav bar nav bar items had no screen design version in it,
        // so that the arrangement is replicated on small screens to keep it as predictable as possible
        if (((Screen)Model)?.BaseConfig?.DesignerRev < 105)
        {
            // For designs older than revision 105, an empty slot-1 button becomes the sync button.
            // An empty button has a null or empty title, no icon and no interaction (or None).
            if (_navLeft1.Title?.GetDefaultText().IsNullOrEmpty() != false &&
                string.IsNullOrEmpty(_navLeft1.Icon) &&
                (_navLeft1.Interaction?.InteractionType ?? InteractionType.None) == InteractionType.None)
            {
                _navLeft1 = btnSync;
            }
        }

        // The indices 0 to 3 passed to ApplyDesign match the slot mapping in NavBtnTapped.
        if (CanDisplayButton(_navLeft0))
        {
            Page.NavBar.LeftBtn0.Visible = true;
            ScreenDesignUtils.ApplyDesign(Page.NavBar.LeftBtn0, _navLeft0, Size.NavBar, 0);
        }

        if (CanDisplayButton(_navLeft1))
        {
            Page.NavBar.LeftBtn1.Visible = true;
            ScreenDesignUtils.ApplyDesign(Page.NavBar.LeftBtn1, _navLeft1, Size.NavBar, 1);
        }

        if (CanDisplayButton(_navRight0))
        {
            Page.NavBar.RightBtn0.Visible = true;
            ScreenDesignUtils.ApplyDesign(Page.NavBar.RightBtn0, _navRight0, Size.NavBar, 2);
        }

        if (CanDisplayButton(_navRight1))
        {
            Page.NavBar.RightBtn1.Visible = true;
            ScreenDesignUtils.ApplyDesign(Page.NavBar.RightBtn1, _navRight1, Size.NavBar, 3);
        }


        // An exit-all-screens button in slot 0 is hidden on the start screen.
        if (Page.NavBar.LeftBtn0.Visible && IsStartScreen && _navLeft0.Interaction?.InteractionType == InteractionType.ExitAllScreens)
        {
            Page.NavBar.LeftBtn0.Visible = false;
        }
 
        // The text title is the default; a logo replaces it on the start screen or when the design
        // asks for one.
        Page.NavBar.TitleImage.Visible = false;
        Page.NavBar.TitleImage.Path = null;
        Page.NavBar.Title.Visible = true;
        Page.NavBar.Title.Text = Title;

        if (IsStartScreen || navBarDesign?.ShowLogo == true)
        {
            // The provider's logo is used only if its file exists; otherwise the bundled asset is
            // shown.
            if (AppConfig.Provider != null && VirtualUI.P.HasLogo &&
                AppConfig.FileSystem.FileExists(VirtualUI.P.LogoPath))
            {
                Page.NavBar.TitleImage.Path = VirtualUI.P.LogoPath;
            }
            else
            {
                Page.NavBar.TitleImage.Path = "Assets/NavTitleLogo.png";
            }

            Page.NavBar.TitleImage.Visible = true;
            Page.NavBar.Title.Visible = false;
        }
    }

    protected abstract ScreenDesignControlBase GetNavBarDesign();

    protected virtual EvaluationContext EvalContext => _evalContext;

    #endregion

    /// <summary>
    /// Guid.Empty when there is no model, which makes IsStartScreen true.
    /// </summary>
    public Guid ScreenKey => Model?.ScreenKey ?? (Guid.Empty);

    public bool IsStartScreen => ScreenKey == Guid.Empty || AppConfig.User.StartScreenKey == ScreenKey;
    public virtual bool TitleLogoEnabled => IsStartScreen;

    protected override void NavBtnTapped(int btnIndex)
    {
        var btn = btnIndex switch
        {
                0 => _navLeft0,
                1 => _navLeft1,
                2 => _navRight0,
                3 => _navRight1,
                _ => null
        };
        if (btn == null)
            return;

        // Nav bar taps pass the page title, not the button's own title text.
        RunInteraction(btn.Interaction, btn.Interaction?.InteractValue, this.Title);
    }

    protected void RunInteraction(ScreenDesignButton btn, Action<string> result = null)
    {
        RunInteraction(btn.Interaction, btn.Interaction?.InteractValue, btn.GetTitleText(EvalContext), result);
    }

    protected void RunInteraction(ScreenDesignInteraction interaction, string value, string title, Action<string> result = null)
    {
        // The callback still runs, with null, so callers waiting for a result are not left
        // hanging.
        if (interaction == null || interaction.InteractionType == InteractionType.None)
        {
            result?.Invoke(null);
            return;
        }

        var simple = PrepareInteraction(interaction, value);
        
        if (result != null)
        {
            AppConfig.Navigation.NavigateInteractionAsync(simple, title, result);
            return;
        }

        // Without a callback, any non-empty result from the navigation is shown as an alert.
        AppConfig.Navigation.NavigateInteractionAsync(simple, title, r =>
        {
            if (r.HasValue())
                ShowAlert(r);
        });
    }

    protected virtual ScreenDesignInteraction PrepareInteraction(ScreenDesignInteraction interaction, string value)
    {
        // Only the type and target screen are copied, and the value is replaced; any other
        // settings on the original interaction are dropped.
        return new ScreenDesignInteraction
        {
            InteractionType = interaction.InteractionType, 
            InteractScreen = interaction.InteractScreen,
            InteractValue = value
        };
    }

    protected virtual bool EvalBoolean(string formula)
    {
        // A button with no visibility formula counts as visible.
        if (string.IsNullOrEmpty(formula)) 
            return true;
        return FormulaUtils.EvalExpressionBool(EvalContext, formula);
    }

    protected bool CanDisplayButton(ScreenDesignButton btn)
    {
        return btn != null && EvalBoolean(btn.Visibility) && btn.IsDisplayable();
    }

    /// <summary>
    /// Set when the presenter is created, so a background reload within 10 seconds of creation is
    /// skipped.
    /// </summary>
    protected DateTime _lastRefresh = CoreTime.UtcNow;

    private EvaluationContext _evalContext;
}
