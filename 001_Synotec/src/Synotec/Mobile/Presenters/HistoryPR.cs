/*
 * Shows saved form entries as a searchable list, opening an entry when tapped and offering to
 * clear all history. Typing in the search box schedules UpdateEntryList, which re-queries entries
 * with the current search text, reloads the list and refreshes the page. GetListItem builds each
 * row from the shared Model, and adds excerpts of matching answers while a search term is present.
 * OnResume also reloads with the current text, so the list reflects changes made while the page
 * was hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using ServiceStack;
using static Synotec.Mobile.UI.VirtualUI;

namespace Synotec.Mobile.Presenters
{
    public class HistoryPR : PagePresenterBase<List<HistoryEntry>, HistoryVPage>
    {
        private const int FILTER_DELAY_MS = 500;
        private BackgroundScheduler _filterScheduler;

        public HistoryPR()
        {
            Title = T.History;
        }

        protected override void InitialiseModel(object[] parameters)
        {
            Model = HistoryEntry.GetEntries();
            // The scheduler created here is what the search-box callback in InitialisePage uses,
            // so it must exist before any text is typed.
            _filterScheduler = BgWorker.GetScheduler(UpdateEntryList);
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();

            var p = Page;

            p.SearchBox.Set(null, T.AutoCompleteHint, null, null, 
                _ => { _filterScheduler.Schedule(FILTER_DELAY_MS); });
                
            p.EntryList.Set(GetListItem, ItemTapped, _ => Model.Count > 0);
            
            p.EmptyList.VisibleFn = _ => Model.Count == 0;
            // The empty-state title distinguishes no matches for a search from no entries at all,
            // based on whether search text is present.
            p.EmptyList.Title.Set(null, S.Color_TextMediumDark, null, S.FontSize_L, null, null, _ => p.SearchBox.Text.HasValue() ? T.NoResults : T.NoFormsSaved);
            p.EmptyList.Icon.Set(SystemIcon.Form.ToString(), null, S.Color_TextMediumDark);
        }

        protected override bool CanShowForceSync => false;

        protected override void SetNavBar()
        {
            base.SetNavBar();
            
            Page.NavBar.RightBtn1.Visible = true;
            Page.NavBar.RightBtn1.Set(T.ClearAll, null, null, null, null, 
                tapped: ShowClearHistoryDialog);
            Page.NavBar.RightBtn1.ApplyDesignStyle(VirtualUI.P.Config.NavStyle);
        }

        private VListItem GetListItem(int position)
        {
            if (position < 0 || position >= Model.Count)
                return new VListItem();

            var entry = Model[position];

            // Line one of the entry's text becomes the bold title and line two the date subtitle.
            var titles = entry.ToString().Split('\n');
            var item = new VListItem();
            item.TitleLeft.Set(titles[0], S.Color_TextDark, FontStyle.Bold);

            var dateText = titles[1];
            if (Page.SearchBox.Text.HasValue())
            {
                // Four matches are taken although only three excerpts are shown, so a fourth match
                // can be detected and signalled with a trailing "...".
                var firstFiveMatches = entry.Answers
                    .Where(a => a.Value.ContainsIgnoreCase(Page.SearchBox.Text))
                    .Take(4).ToList();
                var excerpts = firstFiveMatches.Take(3).Select(
                    a => string.Join(": ", new[]
                    {
                        a.QuestionText.HasValue() 
                            ? a.QuestionText.SubstringWithEllipsis(0, 20) 
                            : a.Name.SubstringWithEllipsis(0, 20),
                        EllipsizeAroundSearchTerm(Page.SearchBox.Text, a.Value, 30)
                    })).ToList();
                if (excerpts.Count > 0)
                    dateText = dateText + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, excerpts);
                if (firstFiveMatches.Count() > excerpts.Count)
                    dateText = dateText + Environment.NewLine + "...";
            }
            item.SubLeft.Set(dateText, S.Color_TextLight);

            item.Thumb.Set(entry.Icon, S.ThumbSmall);

            item.ResolveExcludeds();

            return item;
        }

        public static string EllipsizeAroundSearchTerm(string searchTerm, string text, int maxLength)
        {
            var pos = text.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
                return string.Empty;

            // The window is centred on the match start, but the end is raised to at least
            // maxLength. With maxLength 30 and text length 100, a match at 50 gives 35–65, with
            // "..." on both sides. A match at 5 gives 0–30, with only a trailing "...".
            var start = Math.Max(0, pos - maxLength / 2);
            var end = Math.Max(Math.Min(text.Length, pos + maxLength / 2), maxLength);
                
            string result = text.SafeSubstring(start, end - start);
            if (start > 0)
                result = "..." + result;
            if (end < text.Length)
                result += "...";

            return result;
        }

        public void ItemTapped(VListView v, int position)
        {
            if (Model == null || Model.Count <= position || position < 0)
                return;
            
            HistoryEntry entry = Model[position];
            if (entry == null)
                return;
            
            // The call may return a request, an alert, or both, so the two are handled
            // independently.
            if (NavigateRequest.OpenEntry(entry.Id, out var alert) is { } request)
            {
                AppConfig.Navigation.Navigate(request);
            }
            
            if (alert.HasValue())
                ShowAlert(alert);
        }

        public override void OnResume()
        {
            // The list is rebuilt with the current search text before the base resume runs.
            IsReady = false;
            UpdateEntryList();
            base.OnResume();
            Page.UpdateUI();
            IsReady = true;
        }
        
        private void UpdateEntryList()
        {
            SetBusy(true);
            Model = HistoryEntry.GetEntries(Page.SearchBox.Text);
            Page.EntryList.ReloadData(Model);
            Page.UpdateUI();
            SetBusy(false);
        }

        public void ShowClearHistoryDialog()
        {
            Page.Dialog.Title = T.ClearHistory;
            Page.Dialog.Message = null;
            Page.Dialog.Option1 = T.ClearAll;
            Page.Dialog.Option2 = T.Cancel;
            Page.Dialog.Option3 = null;
            Page.Dialog.OptionSelected = option =>
            {
                // Only option 0 acts, deleting every entry and leaving the page; other options do
                // nothing here.
                if (option == 0)
                {
                    HistoryEntry.DeleteAll();
                    SetExit();
                }                                
            };
            Page.Dialog.Show();
        }
    }
}
