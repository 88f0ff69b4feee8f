/*
 * Abstract root page that owns a page's shared overlays (dialog, input dialog, loading indicator
 * and toast), its navigation bar and a background input worker for the page. The constructor
 * builds these and sets a column layout. AssignHost then binds the overlays to the hosting
 * activity, and SetBatcher points the shared NativeUIBatcher at this page so that descendants
 * batch native work through it. SetContent swaps the view inside ContentHost, which subclasses
 * must supply because the base returns null. OnDetach tears down the overlays and content before
 * the base detach, and Dispose stops the worker and queues a forced collection.
 */
using Android.Graphics;
using Android.Views;
using Synotec.Mobile.Abstraction;
using SyneLix.Activities;
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.UI;


/// <summary>
/// To be used for building your application's root page object - extend this to build a custom page UI object
/// </summary>
public abstract class VPage : VRootLayout
{
   /// <summary>
   /// Hosting activity set by AssignHost and used to detach the page when Detach is invoked
   /// natively; it is null until AssignHost runs, which is why the call on it is null-conditional.
   /// </summary>
   private ShelledActivityBase _activity;
   private NativeUIBatcher _batcher;
   #region Construction
   /// <summary>
   /// Must run after construction, because the four overlays it binds are created in the
   /// constructor; each overlay receives the same activity.
   /// </summary>
   public void AssignHost(ShelledActivityBase activity)
   {
      _activity = activity;

      Dialog.AssignHost(_activity);
      InputDialog.AssignHost(_activity);
      LoadingIndicator.AssignHost(_activity);
      Toast.AssignHost(_activity);
   }

   /// <summary>
   /// Base handlers get first chance. Only the Detach name is handled here, by asking the activity
   /// to detach the page, and any other name returns false to signal it was not handled.
   /// </summary>
   public override bool InvokeNative(object[] parameters, string methodName)
   {
      if(base.InvokeNative(parameters, methodName))
         return true;

      if (methodName == nameof(Detach))
      {
         _activity?.DetachPage();
         return true;
      }

      return false;
   }


   public VPage()
   {
      // The page name defaults to the concrete subclass name; for example, a subclass named
      // LoginPage gets the Name LoginPage.
      Name = GetType().Name;

      // The overlays are stored in properties and are never passed to Add; Parent still links each
      // one to this page so that it resolves this page as its root.
      Dialog = new VDialogBox { Parent = this };
      InputDialog = new VInputDialogBox { Parent = this };
      LoadingIndicator = new VLoadingIndicator { Parent = this };
      Toast = new VToast { Parent = this, CornerRadius = CornerRadius.All(5) };

      // Two-stop gradient running from offset 0 to 1 between the two current configured background
      // colours.
      BgGradient = new List<GradientPoint>
      {
         new() { Color = AppConfig.CurrentBackgroundColor1, Offset = 0.0 },
         new() { Color = AppConfig.CurrentBackgroundColor2, Offset = 1.0 },
      };

      Flex = new FlexSettings
      {
         Direction = FlexDirection.Column
      };

      // The nav bar holds the nav bar buttons, navigation buttons, back buttons, etc. Use visibility to make it disappear
      Add(new VNavBar());

      InitialiseInputWorker();
   }

   public VDialogBox Dialog { get; private set; }

   public VInputDialogBox InputDialog { get; private set; }

   public VLoadingIndicator LoadingIndicator { get; private set; }

   public VToast Toast { get; private set; }

   /// <summary>
   /// Looked up through Find by the name NavBar on every access instead of being kept in a field.
   /// </summary>
   public VNavBar NavBar => Find<VNavBar>(nameof(NavBar));


   public override NativeUIBatcher Batcher => _batcher;

   /// <summary>
   /// Registers this page with the singleton before caching it, so Batcher, and every descendant
   /// that reads it through RootLayout, sees null until this has been called.
   /// </summary>
   public void SetBatcher()
   {
      NativeUIBatcher.Instance.SetPage(this);
      _batcher = NativeUIBatcher.Instance;
   }

   #endregion

   #region Background Worker Management

   private void InitialiseInputWorker()
   {
      // The worker is named after the page type. An exception in a queued input action is shown as
      // an alert on the current presenter, when navigation and a presenter exist.
      InputWorker = new BackgroundWorker("InputWorker(" + GetType().Name + ")")
      {
         OnException = e => AppConfig.Navigation?.CurrentPresenter?.ShowAlert(e.Message)
      };
   }
   #endregion

   #region IVisualElement Members


   [IgnoreState]
   public List<GradientPoint> BgGradient { get; set; }
   #endregion

   /// <summary>
   /// Wherein the page content lives - may be overriden to change the layout of where content goes in the auto-rendering (i.e. the native tabs)
   /// </summary>
   public virtual VRootLayout ContentHost => null;

   public Action AttachTabs { get; set; }

   /// <summary>
   /// ContentHost must be non-null here, so only subclasses that override it can call this. The
   /// view is replaced only when the host is empty or its first child differs; for example,
   /// re-selecting the tab already shown skips the clear and the collection but still refreshes
   /// paths and UI.
   /// </summary>
   public virtual void SetContent(VLayout newView, TransitionAnimation animation)
   {
      ContentHost.Context = Context;

      // For tab bar pages - don't clear unless the center button has changed
      if (ContentHost.Count == 0 || newView != ContentHost.Children[0])
      {
         ContentHost.Clear();
         ContentHost.Add(newView);

         // After the old view is dropped, a forced, non-blocking collection of all generations is
         // queued on the UI thread.
         Context.QueueOnUiThread(() => GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false));
      }

      UpdatePath(this);

      UpdateUI(false);
   }

   /// <summary>
   /// Runs only when a recorder is configured; it extends the base walk with paths for the four
   /// overlays, each built from its VPage property.
   /// </summary>
   public override void UpdatePath(VElement parent)
   {
      if(AppConfig.Recorder == null)
         return;

      base.UpdatePath(parent);

      Dialog.UIPath = UIPath.Create(Dialog, this, typeof(VPage).GetProperty(nameof(Dialog)));
      InputDialog.UIPath = UIPath.Create(InputDialog, this, typeof(VPage).GetProperty(nameof(InputDialog)));
      LoadingIndicator.UIPath = UIPath.Create(LoadingIndicator, this, typeof(VPage).GetProperty(nameof(LoadingIndicator)));
      Toast.UIPath = UIPath.Create(Toast, this, typeof(VPage).GetProperty(nameof(Toast)));
   }

   #region IDisposable Members - Android equiv of UI Dispose

   public override void OnDetach()
   {
      // Set first so that descendants see it through RootLayout and skip native calls during the
      // teardown below.
      IsDetaching = true;

      AttachTabs = null;

      Dialog?.Detach();
      InputDialog?.Detach();
      LoadingIndicator?.Detach();
      Toast?.Detach();

      ContentHost?.Detach();

      base.OnDetach();
   }

   public override void Dispose()
   {
      InputWorker?.Dispose();
      InputWorker = null;

      _batcher = null;

      // Captured before base.Dispose, so the collection afterwards is queued on the context the
      // page held going in.
      var ctx = Context;

      base.Dispose();

      ctx?.QueueOnUiThread(() => GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false));
   }
   #endregion
}
