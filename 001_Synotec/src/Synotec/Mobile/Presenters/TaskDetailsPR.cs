/*
 * Shows one task with its activity list and lets the user claim, accept, reject, reassign, work
 * through and complete it. InitialiseModel loads the task and its activities, and InitialisePage
 * binds each control to lambdas that read presenter fields; a handler changes a field and calls
 * Page.UpdateUI to show or hide sections. Claim and reassign go to the API service through a
 * JsonServiceClient, and continuation callbacks apply the reply. Accept, reject, start and
 * completion save the task locally, publish a TASKS_OPEN update and queue a transfer through
 * TransferScheduler. OnResume reloads the task and rebuilds the activity rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using IdentityModel;
using ServiceStack;
using SkiaSharp;
using Task = System.Threading.Tasks.Task;

namespace Synotec.Mobile.Presenters
{
    public class TaskDetailsPR : PagePresenterBase<Synotec.Mobile.Models.Task, Pages.TaskDetailsVPage>
    {
        /// <summary>
        /// The activity last tapped; OpenFormEntry reads it, so ActivitySelected must set it first.
        /// </summary>
        private TaskActivity _selectedActivity; 
        /// <summary>
        /// Set by CallReassignService and read by ReassignResult to tell a user-list reply from a
        /// reassignment reply.
        /// </summary>
        private bool IsReassigning;
        /// <summary>
        /// An empty list hides the reassign picker, Cancel and Apply and enables the link; a
        /// non-empty list does the reverse.
        /// </summary>
        List<KeyValue> _reassignUsers = new List<KeyValue>();
        /// <summary>
        /// The picker index into _reassignUsers, or -1 when no one is picked; ReassignApply refuses
        /// to send while it is below zero.
        /// </summary>
        private int _lastReassignSelected = -1; 
        /// <summary>
        /// Becomes true on the first Reject tap with no reason, which reveals the reason box.
        /// </summary>
        private bool showRejectReason;
        /// <summary>
        /// Kept so HandleLocationCaptured can retry the same activity once a position fix arrives.
        /// </summary>
        private int _lastPosition;

        public List<TaskActivity> Activities { get; set; }

        public TaskDetailsPR()
        {
            Title = VirtualUI.T.TaskDetails;
        }

        protected override void InitialiseModel(object[] parameters)
        {
            // parameters[0] must be the task's Guid; any other type makes the cast throw.
            Model = Synotec.Mobile.Models.Task.Get((Guid)parameters[0]);
            Activities = TaskActivity.GetActivities(Model.Id);
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            var p = Page;
            p.TaskIcon.Set(Model.Icon ?? SystemIcon.Flag.ToString(), iconTint: Model.IsOverdue ? VirtualUI.S.Color_Overdue : null);
            p.TaskName.Set(Model.Name, fontColor: Model.IsOverdue ? VirtualUI.S.Color_Overdue : VirtualUI.S.Color_TextDark);
            p.TaskDescription.Set(Model.CompleteByText, fontColor: Model.IsOverdue ? VirtualUI.S.Color_Overdue : VirtualUI.S.Color_TextDark);

            // The header starts hidden and its visibleFn shows it only for a task still in Sent
            // status that the user must claim.
            p.ClaimHeader.Set(visible: false, visibleFn: e => Model.UserMustClaim && Model.Status == TaskStatus.Sent);
            p.Claim.Set(tapped: Claim);
            p.Complete.Set(enabledFn: e => !Model.AutoComplete, tapped: Complete);

            // The link is disabled while a user list is loaded, so a second fetch cannot start
            // until Cancel clears the list.
            p.ReassignLink.Set(VirtualUI.T.ReassignTask + " ➲", enabledFn: e => Model.UserCanReassign && !_reassignUsers.HasValues(), tapped: ReassignLink);
            p.ReassignHeader.Set(visible: false, visibleFn: e => _reassignUsers.HasValues());
            p.ReassignLabel.Set(VirtualUI.T.ReassignTo, visibleFn: e => _reassignUsers.HasValues());
            // Any index below -1 is pinned to -1, which means no selection.
            p.ReassignUsers.Set(selectedIndex: _lastReassignSelected <= -1 ? -1 : _lastReassignSelected, visibleFn: e => _reassignUsers.HasValues(), itemsFn: v =>
            {
                var items = new List<VPickerItem>();
                var x = 0;
                // Each item's Index equals its position in _reassignUsers, so the selected index
                // reads the matching user's Key in CallReassignService.
                if (_reassignUsers.HasValues())
                {
                    foreach (var kv in _reassignUsers)
                    {
                        items.Add(new VPickerItem { Index = x++, Text = kv.Val });
                    }
                }

                return items;
            }, selectionChanged: (idx, sel) =>
            {
                if (sel > -1)
                {
                    _lastReassignSelected = sel;
                    Page.UpdateUI();
                }
            });
            p.ReassignCancel.Set(visibleFn: e => _reassignUsers.HasValues(), tapped: ReassignCancel);
            p.ReassignApply.Set(visibleFn: e => _reassignUsers.HasValues(), tapped: ReassignApply);
            
            // Accept and reject are offered only while the user may reject and the task is neither
            // Accepted nor InProgress.
            p.AccepRejectHeader.Set(visible: false, visibleFn: e => Model.UserCanReject && !Model.Status.In(new[] { TaskStatus.Accepted, TaskStatus.InProgress }));
            // Accept is disabled once a reject reason has been typed, because typing fills
            // StatusReason.
            p.Accept.Set(enabledFn: e => Model.StatusReason.IsNullOrEmpty(), tapped: Accept);
            // The reason typed in the box fills StatusReason: Reject stays enabled while the box is shown, to send it.
            p.Reject.Set(enabledFn: e => showRejectReason || Model.StatusReason.IsNullOrEmpty(), tapped: Reject);
            p.RejectReason.Set(visibleFn: e => showRejectReason, textChanged:  (text) => { Model.StatusReason = text; } );

            // The label is built once from the loaded model; OnResume does not rebuild it.
            p.CompleteAt.Set(Model.CompleteAtText, visible: Model.CompleteAtText.HasValue());
            // PerformWithin is treated as metres; in imperial mode it is converted to feet for
            // display only. The row is hidden when the distance is zero.
            p.PerformWithin.Set(string.Format(VirtualUI.P.MeasurementType == MeasurementType.Imperial ? VirtualUI.T.PerformWithinImperial : VirtualUI.T.PerformWithinMetric, VirtualUI.P.MeasurementType == MeasurementType.Imperial ? SharedUtils.MeterToFoot( Model.PerformWithin) : Model.PerformWithin), visible:  Model.PerformWithin > 0);
            p.AdditionalInfo.Set(Model.AdditionalInfo, visible: Model.AdditionalInfo.HasValue());
            p.NotesLabel.Set(VirtualUI.T.NotesAndComments, visible: !Model.DisableNotes);
            p.Notes.Set(Model.UserNotes, visible: !Model.DisableNotes, textChanged: (text) =>
            {
                Model.UserNotes = text;
            });
            
            GenerateActivityLayouts();
        }

        
        /// <summary>
        /// Blocks completion while a required activity is unfinished; ShowQuitDialog(false) then
        /// asks for confirmation, and a No answer keeps the page open.
        /// </summary>
        private void Complete()
        {
            if (Activities.Any(a => !a.IsOptional && !a.IsComplete))
            {
                ShowAlert(VirtualUI.T.IncompleteRequiredActivity);
            }
            else ShowQuitDialog(false);
        }

        /// <summary>
        /// The API call runs asynchronously with a 10-second timeout; the continuation sends a
        /// faulted or cancelled task to ClaimFail and a result to ClaimResult.
        /// </summary>
        private void Claim()
        {
            SetBusy(true, VirtualUI.T.ClaimBusy);
            try 
            {
                TaskClaim request = new TaskClaim 
                {
                    AccessKey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id), TaskId = Model.Id,
                };
                new JsonServiceClient() { BaseUri = AppConfig.Settings.ApiServiceUrl, Timeout = new TimeSpan(0, 0, 10) }
                    .PutAsync<TaskClaimResponse>("taskclaim", request)
                    .ContinueWith(
                    t =>
                    {
                        if (t.IsFaulted || t.IsCanceled) ClaimFail(t.Exception);
                        else ClaimResult(t.Result);
                    });
            }
            catch (Exception e)
            {
                ClaimFail(e);
            }
        }

        /// <summary>
        /// A reply with Success false means the claim was refused, and the task is marked Rejected
        /// locally.
        /// </summary>
        private void ClaimResult(TaskClaimResponse r)
        {
            SetBusy(false);
            // A null reply is a failure and leaves the task status unchanged.
            if (r == null)
            {
                ShowAlert(VirtualUI.T.ClaimFail);
            }
            else
            {
                Model.Status = r.Success ? TaskStatus.Accepted : TaskStatus.Rejected;
                Model.Update(); 
                AppConfig.MessengerHub.Publish(new DSUpdateEndMessage { DataSourceId = AppDataSource.TASKS_OPEN });
                // Asks the transfer worker to check for updates so the claim outcome is pulled
                // from the server.
                TransferWorker.CheckForUpdates(null, false, true);
                // Refreshes only the claim header, whose visibleFn hides it once the status leaves
                // Sent.
                Page.ClaimHeader.UpdateUI();
                
                if (r.Success)
                {    
                    ShowInfoMessage(VirtualUI.T.ClaimSuccess, 3000);

                }
                else
                {
                    ShowCriticalError(VirtualUI.T.ClaimedAlready);
                }
                
            }
        }

        /// <summary>
        /// Clears the busy state first so the alert is not hidden behind the busy overlay, then
        /// logs the exception.
        /// </summary>
        private void ClaimFail(Exception e)
        {
            SetBusy(false);
            Page.Claim.UpdateUI();          
            ShowAlert(VirtualUI.T.ClaimFail);
            AppConfig.Logger.Error("TaskDetailsPR.Claim", e);
        }

        /// <summary>
        /// The first service call: with the list emptied the reassign header is hidden, so
        /// CallReassignService asks only for the users available.
        /// </summary>
        private void ReassignLink()
        {
            _reassignUsers = new List<KeyValue>();
            _lastReassignSelected = -1;
            CallReassignService();
        }

        /// <summary>
        /// Emptying the list and the selection hides the picker and re-enables the link on the
        /// UpdateUI.
        /// </summary>
        private void ReassignCancel()
        {
            _reassignUsers = new List<KeyValue>();
            _lastReassignSelected = -1;
            Page.UpdateUI();
        }

        private void ReassignApply()
        {
            if (_lastReassignSelected < 0)
            {
                ShowAlert("You must first select a person to receive this Task");
            }
            else
            {
                CallReassignService();
            }
        }

        /// <summary>
        /// One endpoint serves both steps. With no selection shown the request carries only the
        /// task and the reply lists candidate users; with a visible selection it carries ReassignTo
        /// and the notes and performs the reassignment.
        /// </summary>
        private void CallReassignService()
        {
            try
            {
                TaskReassign request = new TaskReassign
                {
                    AccessKey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id), 
                    TaskId = Model.Id, 
                };

                // Both conditions are needed. A selection index left while the header is hidden is
                // not treated as a reassignment.
                IsReassigning = Page.ReassignHeader.Visible && _lastReassignSelected > -1;
                if (IsReassigning)
                {
                    // The KeyValue Key must parse as a Guid; otherwise Guid.Parse throws and the
                    // catch reports a reassign failure.
                    request.ReassignTo = Guid.Parse(_reassignUsers[_lastReassignSelected].Key);
                    request.UserNotes = Model.UserNotes;
                    SetBusy(true, VirtualUI.T.ApplyingChanges);
                }
                else
                {
                    SetBusy(true, VirtualUI.T.UserListBusy);
                }
                new JsonServiceClient() { BaseUri = AppConfig.Settings.ApiServiceUrl, Timeout = new TimeSpan(0, 0, 10) }
                    .PutAsync<TaskReassignResponse>("taskreassign", request)
                    .ContinueWith(
                        t =>
                        {
                            if (t.IsFaulted || t.IsCanceled) ReassignFail(t.Exception);
                            else ReassignResult(t.Result);
                        });
            }
            catch (Exception e)
            {
                ReassignFail(e);
            }
        }
        

        private void ReassignResult(TaskReassignResponse r)
        {
            SetBusy(false);
            // A user-list reply with no users shows the empty-group alert. A null reply from
            // either step falls to the else branch and shows the reassign failure.
            if (!IsReassigning && r != null)
            {
                if (r.AvailableUsers.HasValues())
                {
                    _reassignUsers = r.AvailableUsers;
                    Page.UpdateUI();
                }
                else
                {
                    ShowAlert(AppStrings.Current.ReassignGroupEmptyFail);
                    Page.UpdateUI();
                }
            }
            else
            {
                
                if (r == null || !r.Success)
                {
                    ShowAlert(VirtualUI.T.ReassignFail);
                    Page.UpdateUI();
                }
                else
                {
                    // After a successful reassignment the task is marked Rejected locally, saved,
                    // and the page closes.
                    Model.Status =  TaskStatus.Rejected;
                    Model.Update(); 
                    AppConfig.MessengerHub.Publish(new DSUpdateEndMessage { DataSourceId = AppDataSource.TASKS_OPEN });
                    TransferWorker.CheckForUpdates(null, false, true);
                    ShowInfoMessage(VirtualUI.T.ReassignSuccess, 3000);
                    SetExit();
                }
            }
        }

        private void ReassignFail(Exception e)
        {
            SetBusy(false);
            Page.ReassignHeader.UpdateUI();
            ShowAlert(VirtualUI.T.ReassignFail);
            AppConfig.Logger.Error("TaskDetailsPR.ReassignLink", e);
        }
        
        /// <summary>
        /// Clears any typed reject reason before saving so the reason is not sent with an accepted
        /// task.
        /// </summary>
        private void Accept()
        {
            Model.StatusReason = String.Empty;
            Model.Status = TaskStatus.Accepted;
            Model.Update();
            Page.UpdateUI();
            AppConfig.MessengerHub.Publish(new DSUpdateEndMessage { DataSourceId = AppDataSource.TASKS_OPEN });
            // Queues the task update for upload and starts the worker silently if it is idle.
            TransferScheduler.TaskUpdate(Model);
            if (!TransferWorker.IsRunning) TransferWorker.StartSilent();
        }
        
        /// <summary>
        /// Two-tap flow: the first tap with no reason opens the reason box and prompts for a
        /// reason, and a later tap with a reason rejects the task and closes the page.
        /// </summary>
        private void Reject()
        {
            if (string.IsNullOrEmpty(Model.StatusReason))
            {
                showRejectReason = true;
                Page.UpdateUI();
                ShowInfoMessage(VirtualUI.T.RejectReasonFirst, 3000);
            }
            else
            {
                Model.Status = TaskStatus.Rejected;
                Model.Update();
                AppConfig.MessengerHub.Publish(new DSUpdateEndMessage { DataSourceId = AppDataSource.TASKS_OPEN });
                TransferScheduler.TaskUpdate(Model);
                if (!TransferWorker.IsRunning) TransferWorker.StartSilent();
                SetExit();
            }
        }
 
        /// <summary>
        /// Clears the rows first, so calling this again from OnResume replaces the rows instead of
        /// appending to them.
        /// </summary>
        private void GenerateActivityLayouts()
        {
            Page.Activities.Clear();
            // The index is captured with each activity so every tap handler calls ActivitySelected
            // with that row's position.
            foreach (var ac in Activities.Select((activity, index) => new { activity, index }))
            {
                var layout = new VTaskActivityRow();
                layout.Icon.Set(ac.activity.Icon, tapped: () => ActivitySelected(ac.index));
                // Required activities are marked with a trailing asterisk.
                layout.Details.Set(ac.activity.IsOptional ? ac.activity.Details : $"{ac.activity.Details} *", tapped: () => ActivitySelected(ac.index));
                layout.Subtitle.Set(ac.activity.Subtitle, VirtualUI.S.Color_TextLight, tapped: () => ActivitySelected(ac.index));
                layout.CheckBox.Set(Activities[ac.index].IsComplete, ac.index, change: a => ActivitySelected(ac.index));
                
                // A completed activity of any type except Instruction locks its checkbox, so only
                // instructions can be unticked.
                if (ac.activity.IsComplete && ac.activity.ActivityType != TaskActivityType.Instruction)
                    layout.CheckBox.Enabled = false;
                
                Page.Activities.Add(layout);
            }
        }

        /// <summary>
        /// Checks run in order: accept first, claim first, then location. Each check that blocks
        /// resets the checkbox to the stored state, because the tap may already have toggled it.
        /// Only when all pass does the activity act by its type.
        /// </summary>
        public void ActivitySelected(int position)
        {
            _selectedActivity = Activities[position];
            _lastPosition = position;
            
            if (Model.Status == TaskStatus.Sent && Model.UserCanReject)
            {
                Page.Activities[position].CheckBox.IsChecked = _selectedActivity.IsComplete;
                ShowAlert(VirtualUI.T.AcceptFirst);
            }
            else if (Model.Status == TaskStatus.Sent && Model.UserMustClaim)
            {
                Page.Activities[position].CheckBox.IsChecked = _selectedActivity.IsComplete;
                ShowAlert(VirtualUI.T.ClaimRequired);
            }
            // do we need to check geolocation
            else if (Model.PerformWithin > 0 && Model.CompleteAtLat != 0 && Model.CompleteAtLon != 0 && !CanPerformWithin())
            {
                Page.Activities[position].CheckBox.IsChecked = _selectedActivity.IsComplete;
                // we need to first check position
                SetBusy(true, VirtualUI.T.CheckingLocation);
                // The capture is asynchronous; HandleLocationCaptured reruns this method for
                // _lastPosition once a fix arrives.
                AppConfig.Geo.CaptureLocation( HandleLocationCaptured, 30, 5);
            }
            else
            {
                // A start time more than a year in the past is treated as not started. The task
                // moves to InProgress with the start time set to now, and the change is queued for
                // upload.
                if (Model.StartTime < CoreTime.UtcNow.AddYears(-1))
                {
                    Model.StartTime = CoreTime.UtcNow;
                    Model.Status = TaskStatus.InProgress;
                    Model.Update();
                    
                    AppConfig.MessengerHub.Publish(new DSUpdateEndMessage { DataSourceId = AppDataSource.TASKS_OPEN });
                    TransferScheduler.TaskUpdate(Model);
                    if(!TransferWorker.IsRunning) TransferWorker.StartSilent();
                }
                // Instruction taps toggle completion, so an instruction can be unticked as well as
                // ticked.
                if (_selectedActivity.ActivityType == TaskActivityType.Instruction)
                {
                    _selectedActivity.IsComplete = !_selectedActivity.IsComplete;
                    _selectedActivity.Update();
                }

                else if (_selectedActivity.ActivityType == TaskActivityType.ReadDoc)
                {
                    // The document activity is marked complete only when no error comes back.
                    // Navigation still happens whenever a request is returned, even after an error
                    // alert.
                    NavigateRequest nav = NavigateRequest.OpenDocOrDownload(_selectedActivity.RelatedId.ToString(), out string error);
                    if (error.HasValue())
                    {
                        ShowAlert(error);
                    }
                    else
                    {
                        _selectedActivity.IsComplete = true;
                        _selectedActivity.Update();
                    }

                    if (nav != null)
                    {
                        AppConfig.Navigation.Navigate(nav);
                    }
                }
                else if (_selectedActivity.ActivityType == TaskActivityType.FillOutForm && !_selectedActivity.IsComplete)
                {
                    
                    // A pending form-entry file download for this outcome blocks opening the form.
                    // The worker is started to fetch the file and the checkbox is cleared.
                    if (Transfer.Get(_selectedActivity.OutcomeId, TransferType.FormEntryFileDown) != null)
                    {                      
                        if (!TransferWorker.IsRunning) TransferWorker.Start();
                        ShowAlert(VirtualUI.T.RequiredMediaFile);
                        // reset checkbox
                        Page.Activities[position].CheckBox.IsChecked = false;
                    }
                    else
                    {
                        // Opening the form does not mark the activity complete here; the last line
                        // of this method leaves the checkbox in the stored state.
                        OpenFormEntry();
                    }
                }
            }
            // Final sync so the checkbox shows the stored completion state after every branch.
            Page.Activities[position].CheckBox.IsChecked = _selectedActivity.IsComplete;
        }

        /// <summary>
        /// Uses _selectedActivity, so it relies on ActivitySelected having set it. RelatedId
        /// selects the form screen, and OutcomeId is passed to the form view.
        /// </summary>
        public void OpenFormEntry()
        {
            var screen = Screen.Get<FormScreen>(_selectedActivity.RelatedId);
            if (screen == null)
            {
                ShowAlert(VirtualUI.T.ScreenNotAvailable);
            }
            else
            {
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Form, _selectedActivity.OutcomeId, screen), null, false, true);
            }
        }

        /// <summary>
        /// Distance from the last known position to the task location, in kilometres, is multiplied
        /// by 1000 to give metres. For example, 0.25 km gives 250 m, which is within a
        /// PerformWithin of 300. The check returns false when no position is known.
        /// </summary>
        private bool CanPerformWithin()
        {
            var p = AppConfig.Geo.LastPosition;
            if (p != null)
            {
                var d = p.DistanceTo(new GeoPosition {Latitude = Model.CompleteAtLat, Longitude = Model.CompleteAtLon}, GeoDistanceUnit.Kms) * 1000d;
                if (d < Model.PerformWithin)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The captured value is not read; CanPerformWithin reads AppConfig.Geo.LastPosition
        /// instead. When out of range, the alert repeats the perform-within label text.
        /// </summary>
        private void HandleLocationCaptured(GeoPosition obj)
        {
            SetBusy(false);

            if (CanPerformWithin())
            {
                ActivitySelected(_lastPosition);
            }
            else
            {
                ShowAlert(Page.PerformWithin.Text);
            }
        }

        protected override void SetNavBar()
        {
            base.SetNavBar();
            // The left button becomes Done, which asks to complete the task and leaves the page
            // whatever the answer.
            Page.NavBar.LeftBtn0.Visible = true;
            Page.NavBar.LeftBtn0.Icon = null;
            Page.NavBar.LeftBtn0.Text = VirtualUI.T.Done;
            Page.NavBar.LeftBtn0.Tapped = () => ShowQuitDialog(true);
            Page.NavBar.LeftBtn0.ApplyDesignStyle(VirtualUI.P.Config.NavStyle);
            
            // The map button shows when either coordinate is non-zero, while the location check in
            // ActivitySelected needs both coordinates non-zero.
            Page.NavBar.RightBtn0.Visible = Model.CompleteAtLat != 0 || Model.CompleteAtLon != 0;
            Page.NavBar.RightBtn0.Text = VirtualUI.T.Map;
            Page.NavBar.RightBtn0.ApplyDesignStyle(VirtualUI.P.Config.NavStyle);
            Page.NavBar.RightBtn0.Tapped = () =>
            {
                var location = new List<GeoPosition>
                {
                    new GeoPosition()
                    {
                        Latitude = Model.CompleteAtLat, Longitude = Model.CompleteAtLon, Title = Model.CompleteAtText,
                        Subtitle = Model.CompleteByText
                    }
                };
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.MapDisplay, location, Model.Name, true));
            };
            
            // The files button shows only when the task has a non-empty file list.
            Page.NavBar.RightBtn1.Visible = Model.Files != null && Model.Files.HasValues();
            Page.NavBar.RightBtn1.Text = VirtualUI.T.Files;
            Page.NavBar.RightBtn1.ApplyDesignStyle(VirtualUI.P.Config.NavStyle);
            Page.NavBar.RightBtn1.Tapped = () =>
            {
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.TaskFiles, Model));
            };
        }

        
        
        /// <summary>
        /// IsReady is false while the task is reloaded from storage by Id. A missing task, or an
        /// auto-complete task already Completed, leads back after a message; otherwise the
        /// activities and rows are rebuilt.
        /// </summary>
        public override void OnResume()
        {
            IsReady = false;
            base.OnResume();

            if (Model != null)
            {
                Model = Synotec.Mobile.Models.Task.Get(Model.Id);
            }

            if (Model == null || (Model.AutoComplete && Model.Status == TaskStatus.Completed))
            {
                ShowInfoMessage(VirtualUI.T.AutoCompleteTask, 3000);
                AppConfig.Navigation.QueueGoBack();
            }
            else
            {
                Activities = TaskActivity.GetActivities(Model.Id);
                GenerateActivityLayouts();
                Page.UpdateUI();
                IsReady = true;
            }
        }

        /// <summary>
        /// Saves the task with an empty StatusReason before deciding. An unfinished required
        /// activity makes it leave the page without completing. An auto-complete task with every
        /// activity done completes at once. Otherwise a Yes/No dialog asks for confirmation.
        /// </summary>
        public void ShowQuitDialog(bool shouldExit = true)
        {
            Model.StatusReason = String.Empty;
            Model.Update();
            if (Activities.FirstOrDefault(a => !a.IsComplete && !a.IsOptional) != null)
            {
                SetExit();
            }
            else if (Model.AutoComplete && !Activities.Any(a => !a.IsComplete))
            {
                CompleteTask();
                SetExit();
            }
            else
            {
                Page.Dialog.Title = VirtualUI.T.CompleteTask;
                Page.Dialog.Message = null;
                Page.Dialog.Option1 = VirtualUI.T.Yes;
                Page.Dialog.Option2 = VirtualUI.T.No;
                Page.Dialog.Option3 = null;
                Page.Dialog.OptionSelected = (option) =>
                {
                    // Option 0 is Yes. A No answer leaves the page only when shouldExit is true:
                    // Done passes true and Complete passes false.
                    if (option == 0)
                    {
                        CompleteTask();
                        SetExit();
                    }
                    else if (shouldExit)
                    {
                        SetExit();
                    }
                };
                Page.Dialog.Show();
            }
        }

        /// <summary>
        /// Hands completion to the model, then follows the same publish, queue and worker-start
        /// sequence used by Accept and Reject.
        /// </summary>
        private void CompleteTask()
        {
            Model.CompleteTask();
            AppConfig.MessengerHub.Publish(new DSUpdateEndMessage { DataSourceId = AppDataSource.TASKS_OPEN });
            TransferScheduler.TaskUpdate(Model);
            if(!TransferWorker.IsRunning) TransferWorker.StartSilent();
        }
    }
}
