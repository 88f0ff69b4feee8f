/*
 * Shows the user's saved form entries as a list, either for one screen or for every screen, and
 * lets the user open or delete them. OnResume reloads the entries into Model and refreshes the
 * page. Tapping a row stores that entry in _selectedEntry, which the dialog callbacks then act on.
 * One Page.Dialog is reused, so each dialog method overwrites its texts and its OptionSelected
 * handler before showing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;


namespace Synotec.Mobile.Presenters
{
    public class SavedEntriesPR : PagePresenterBase<List<FormEntry>, SavedEntriesVPage>
    {
        /// <summary>
        /// Stays Guid.Empty when no parameter is passed, which makes OnResume load entries without
        /// a screen filter.
        /// </summary>
        private Guid _screenKey;
        private FormEntry _selectedEntry;

        public SavedEntriesPR()
        {
            Title = T.SavedForms;
        }

        protected override void InitialiseModel(params object[] parameters)
        {
            if (parameters.Length > 0)
                _screenKey = (Guid)parameters[0];

            // Starts empty because entries are only loaded in OnResume, so until then the
            // empty-list view's predicate is true.
            Model = new List<FormEntry>();
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            SavedEntriesVPage p = Page;
            // The predicates are evaluated against the current Model, so the list and the empty
            // placeholder are never visible together.
            p.EntryList.Set(GetListItem, ItemTapped, x => Model.Count > 0);
            p.EmptyList.Set(visible: false, visibleFn: x => Model.Count == 0);
            p.EmptyList.Title.Text = T.NoFormsSaved;
            p.EmptyList.Icon.Icon = SystemIcon.List.ToString();
        }

        protected override bool CanShowForceSync => false;

        private VListItem GetListItem(int position)
        {
            if (position < 0 || position >= Model.Count)
                return new VListItem();

            FormEntry item = Model[position];
            // The entry's text is split on newlines: the first line becomes the bold title and the
            // second the lighter subtitle.
            string[] details = item.ToString().Split('\n');
            VListItem listItem = new VListItem();
            listItem.TitleLeft.Set(details[0], VirtualUI.S.Color_TextDark, FontStyle.Bold);
            listItem.SubLeft.Set(details[1], VirtualUI.S.Color_TextLight);
            listItem.Thumb.Set(item.Icon, VirtualUI.S.ThumbSmall);
            listItem.ResolveExcludeds();
            return listItem;
        }

        public override void OnResume()
        {
            // IsReady is false for the whole reload and is set back only after the page has been
            // updated.
            IsReady = false;

            if (_screenKey != Guid.Empty)
                Model = FormEntry.GetEntries(_screenKey, false);
            else
                Model = FormEntry.GetEntries(false);

            Page.EntryList.ReloadData(Model);
            base.OnResume();
            Page.UpdateUI(false);
            IsReady = true;
        }

        //---------------------------------------------------------------------
        // Item tapped
        public void ItemTapped(VListView v, int position)
        {
            if (Model == null || position < 0 || position >= Model.Count)
                return;

            _selectedEntry = Model[position];
            ShowFormDecisionDialog();
        }

        //---------------------------------------------------------------------
        // Show form decision dialog
        public void ShowFormDecisionDialog()
        {
            Page.Dialog.Title = T.OpenOrDelete;
            Page.Dialog.Message = null;
            Page.Dialog.Option1 = T.Open;
            Page.Dialog.Option2 = T.Delete;
            Page.Dialog.Option3 = T.Cancel;
            // The option index matches Option1 to Option3, so 0 opens, 1 deletes and anything
            // else, including cancel, does nothing.
            Page.Dialog.OptionSelected = option => {
                switch (option)
                {
                    // Opening looks up the entry's form screen by FormId and navigates to the form
                    // view with the entry's Id.
                    case 0: FormScreen screen = Screen.Get<FormScreen>(_selectedEntry.FormId); AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Form, _selectedEntry.Id, screen)); break;
                    case 1: ShowConfirmDeleteDialog(); break;
                    default:
                        break;
                }
            };
            Page.Dialog.Show();
        }

        //---------------------------------------------------------------------
        // Show confirm delete dialog
        public void ShowConfirmDeleteDialog()
        {
            Page.Dialog.Title = T.ConfirmDelete;
            Page.Dialog.Message = T.ConfirmDeleteMessage;
            Page.Dialog.Option1 = T.YesDeleteIt;
            Page.Dialog.Option2 = T.Cancel;
            Page.Dialog.Option3 = null;
            // Replaces the decision handler on the shared dialog, so only option 0 deletes; the
            // selection is then cleared and OnResume reloads the list.
            Page.Dialog.OptionSelected = option => 
            { if (option == 0) 
              { 
                  _selectedEntry.Delete(true); 
                  _selectedEntry = null; 
                  OnResume(); 
              } 
            };
            Page.Dialog.Show();
        }

    }

}
