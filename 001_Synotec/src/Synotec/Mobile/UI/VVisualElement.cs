/*
 * Base for visual nodes: it carries flex layout settings, style properties that can be fixed
 * values or per-element functions, and the link to an Android view. Setters go through
 * AssignAndSet, which skips unchanged values and then either queues the change on the root page's
 * NativeUIBatcher or applies it straight to the native view, depending on the thread and the
 * batcher state. Attach binds a native view, its id, frame and click handler; OnTapped throttles
 * and records a tap, then routes Tapped to the root's input worker. Cached parent and root links
 * are cleared on reparenting and dispose. Debug helpers dump the element tree, and a test mode
 * waits for images to load.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Views.Accessibility;
using Synotec.Common.Utils;
using SyneLix.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;


namespace Synotec.Mobile.UI;


public abstract class VVisualElement : VElement, IFlexItem
{
   #region IFlexItem Members

   private IFlexContainer                                 _parent;
   /// <summary>
   /// Caches the nearest VRootLayout; ResetRoot clears it whenever Parent changes.
   /// </summary>
   protected VRootLayout                                  _root;
   protected FlexSettings                                 _flex;
   private bool                                           _clipToBounds;

   protected Visibility _Visibility;
   protected string     _BgColor;
   protected bool       _HideScrollbar;

   /// <summary>
   /// Opacity starts fully opaque and the corner radius starts at none; the constructor sets
   /// Visibility to Visible.
   /// </summary>
   protected double _Opacity = 1.0;

   protected CornerRadius _CornerRadius = CornerRadius.None;
   protected string       _BorderColor;
   protected int          _BorderWidth;


   public VVisualElement()
   {
      _Visibility = Visibility.Visible;
   }

   [IgnoreDataMember]
   [IgnoreState]
   public IFlexContainer Parent
   {
      get => _parent;
      // A new parent invalidates the cached root of this element and, for a container, of all its
      // descendants.
      set { _parent = value; ResetRoot(); }
   }

   /// <summary>
   /// Resolved lazily as the parent's root, or the parent itself when the parent's root is null and
   /// the parent is a root layout. A null result isn't kept, so it is recomputed on the next read.
   /// </summary>
   [IgnoreDataMember] protected virtual VRootLayout RootLayout => _root ??= (Parent?.Root ?? Parent) as VRootLayout;
   [IgnoreDataMember] public          IFlexRoot     Root       => RootLayout;

   /// <summary>
   /// A null parent marks this element as a path root. Every non-delegate property that holds a
   /// VVisualElement, except Parent, gets a path relative to this element and is recursed into, so
   /// the walk follows property references rather than the child list.
   /// </summary>
   public virtual void UpdatePath(VElement parent)
   {
      if(AppConfig.Recorder == null)
         return;

      if(parent == null)
         UIPath = UIPath.CreateRoot(this);

      var ps = VPropertyManager.GetNonDelegateProperties(this);
      foreach(var p in ps)
      {
         if((p.GetValue(this) is VVisualElement element) && (p.Name != "Parent"))
         {
            element.UIPath = UIPath.Create(element, this, p);
            element.UpdatePath(this);
         }
      }
   }

   public void ResetRoot()
   {
      _root = null;
      // Child containers recurse, so grandchildren and deeper descendants lose their cached roots
      // too.
      if (this is IFlexContainer container)
         foreach (VVisualElement child in container.Children)
         {
            child._root = null;
            if (child is IFlexContainer)
               child.ResetRoot();
         }
   }


   /// <summary>
   /// True when container is the parent or any ancestor; false at the top of the tree, where Parent
   /// is null.
   /// </summary>
   public virtual bool IsDescendedFrom(IFlexContainer container) =>
      Parent != container ? Parent?.IsDescendedFrom(container) ?? false : true;

   /// <summary>
   /// Starts from the parent, not from this element, and returns null at the first parent that
   /// isn't a VVisualElement.
   /// </summary>
   public VVisualElement ParentWhere(Func<VVisualElement, bool> query)
   {
      if (!(Parent is VVisualElement parent))
         return null;

      if(query(parent))
         return parent;

      return parent?.ParentWhere(query);
   }

   /// <summary>
   /// Matches the exact type only, so a subclass of T is passed over and the search continues
   /// upward.
   /// </summary>
   public T ParentOfType<T>() where T : VVisualElement =>
      Parent?.GetType() == typeof (T) ? Parent as T :
      (Parent as VVisualElement)?.ParentOfType<T>();


   [IgnoreState]
   public virtual FlexSettings Flex
   {
      // The getter creates and initialises settings on first read; the setter passes every
      // assigned value through FlexInit.
      get => _flex ??= FlexInit(new FlexSettings());
      set => _flex = FlexInit(value);
   }

   public bool ClipToBounds
   {
      get => _clipToBounds;
      set => AssignAndSet(ref _clipToBounds, value);
   }

   protected virtual FlexSettings FlexInit(FlexSettings flex) => flex.Init(this);

   public FlexEngine.SelfSizeDelegate SelfSize { get; set; }

   public bool Excluded { get; set; }

   #endregion

   #region Styleable Members

   public bool Visible
   {
      get
      {
         return Visibility == Visibility.Visible;
      }

      // False maps to Gone rather than Hidden; the change is pushed under the Visibility name so
      // that the Visibility native handler applies it.
      set => AssignAndSet(ref _Visibility, value ? Visibility.Visible : Visibility.Gone, nameof(Visibility));
   }

   public Func<VVisualElement, bool> VisibleFn
   {
      get;
      set;
   }

   public Visibility Visibility
   {
      get
      {
         // Precedence is VisibilityFn, then VisibleFn converted to a visibility, then the stored
         // value.
         var visibility = VisibilityFn?.Invoke(this) ??
                          (VisibleFn == null ? _Visibility : VisibleFn(this).ToVisibility());

         // To keep the read-only Visible property accurate; i.e. if element is considered visible but its Excluded, return Gone
         return Excluded && visibility != Visibility.Cloaked ? Visibility.Gone : visibility;
      }
      set => AssignAndSet(ref _Visibility, value);
   }

   public Func<VVisualElement, Visibility> VisibilityFn
   {
      get;
      set;
   }

   public double Opacity
   {
      get => _Opacity;
      set => AssignAndSet(ref _Opacity, value);
   }

   public string BgColor
   {
      // While a Fn is set, reads return its result on every access; the setter still stores and
      // pushes the backing field. The same pattern applies to CornerRadius, BorderColor and
      // BorderWidth.
      get => BgColorFn == null ? _BgColor : BgColorFn(this);
      set => AssignAndSet(ref _BgColor, value);
   }

   public Func<VVisualElement, string> BgColorFn
   {
      get;
      set;
   }

   public bool HideScrollbar
   {
      get => _HideScrollbar;
      set => AssignAndSet(ref _HideScrollbar, value);
   }

   public CornerRadius CornerRadius
   {
      get => CornerRadiusFn == null ? _CornerRadius : CornerRadiusFn(this);
      set => AssignAndSet(ref _CornerRadius, value);
   }

   public Func<VVisualElement, CornerRadius> CornerRadiusFn
   {
      get;
      set;
   }

   public string BorderColor
   {
      get => BorderColorFn == null ? _BorderColor : BorderColorFn(this);
      set => AssignAndSet(ref _BorderColor, value);
   }

   public Func<VVisualElement, string> BorderColorFn
   {
      get;
      set;
   }

   public int BorderWidth
   {
      get => BorderWidthFn == null ? _BorderWidth : BorderWidthFn(this);
      set => AssignAndSet(ref _BorderWidth, value);
   }

   public Func<VVisualElement, int> BorderWidthFn
   {
      get;
      set;
   }

   public virtual void Focus(bool showKeyboard = true)
   {
      // Recorded, then dispatched as a native call named Focus that carries the keyboard flag.
      this.RecordUIEvent(NO_PARAM);
      QueueNativeCall(new object[] { showKeyboard });
   }

   /// <summary>
   /// Created on the first tap that reaches the throttle.
   /// </summary>
   private EventThrottler TappedEventThrottler;

   public Action Tapped { get; set; }
   [IgnoreState]
   public int?  TappedThrottleTimeoutMsOverride { get; set; }

   /// <summary>
   /// Disabled controls ignore taps. Without an override a 500 ms window applies, a positive
   /// override uses its own window, and an override of zero or less skips throttling; for example,
   /// with an override of 0 neither check runs and every tap passes.
   /// </summary>
   public virtual void OnTapped()
   {
      if (this is VControl control && control.Enabled == false)
         return;

      TappedEventThrottler ??= new EventThrottler();
      if (TappedThrottleTimeoutMsOverride == null && !TappedEventThrottler.TryEnter(500))
         return;

      if (TappedThrottleTimeoutMsOverride is > 0 and { } timeMs && !TappedEventThrottler.TryEnter(timeMs))
         return;


      this.RecordUIEvent(NO_PARAM, () =>
      {

         // No VText.Name or Button.Icon: Record the click instance to help identify the click target
         if (this is VTextControl { Text: { } Text } && Text.HasValue() && (Name.IsNullOrEmpty() || !Name.Contains(Text.Replace(" ", string.Empty))))
            return Text;

         if (this is VButton { Icon: { } Icon } && Icon.HasValue() && (Name.IsNullOrEmpty() || !Name.Contains(Icon.Replace(" ", string.Empty))))
            return Icon;

         return null;
      });

      // A null Tapped is dropped by ScheduleInput after the tap has been recorded.
      ScheduleInput(Tapped);
   }

   #endregion

   #region Native Methods

   public View NativeView { get; protected set; }

   public Android.App.Activity GetContext() => DroidUtils.CurrentActivity;

   void HandleClick(object sender, EventArgs e) => OnTapped();


   public virtual View ToNative()
   {
      throw new NotImplementedException("Descendant class must implement its own ToNative method");
   }

   /// <summary>
   /// Named elements get an id derived from the name and the name as their content description. The
   /// click handler is wired only if Tapped is already set at this point.
   /// </summary>
   public virtual void Attach(View element, bool isReuse = false)
   {
      NativeView = element;

      if(Name.HasValue())
      {
         NativeView.Id = DroidUtils.GetIdFromString(Name);
         NativeView.ContentDescription = Name;
      }

      IsAttached = true;

      SetNativeFrame();

      if (Tapped != null)
         NativeView.Click += HandleClick;
   }

   /// <summary>
   /// Runs on the UI thread. Frame holds x, y, width and height in index order, each converted with
   /// Dps. Width and height go into the layout params, and x, y and the right and bottom margins go
   /// into the margins. Each value is written only when it differs, and a layout request is skipped
   /// if one is already pending.
   /// </summary>
   public virtual void SetNativeFrame()
   {
      if (IgnoreNativeCalls)
         return;

      VUtils.EnsureOnUiThread();

      SetNativePadding();

      var width  = (int) Flex.Frame[2].Dps();
      var height = (int) Flex.Frame[3].Dps();

      if(NativeView.LayoutParameters == null)
         NativeView.LayoutParameters = new ViewGroup.MarginLayoutParams(width, height);
      else
      {
         if(NativeView.LayoutParameters.Width != width)
            NativeView.LayoutParameters.Width = width;

         if(NativeView.LayoutParameters.Height != height)
            NativeView.LayoutParameters.Height = height;
      }

      // Layout params of another type can't carry margins, so only a layout pass is requested.
      if (!(NativeView.LayoutParameters is ViewGroup.MarginLayoutParams layout))
      {
         if (!NativeView.IsLayoutRequested)
            NativeView.RequestLayout();
         return;
      }

      var left   = (int)Flex.Frame[0].Dps();
      var top    = (int)Flex.Frame[1].Dps();
      var right  = (int)Flex.Margin.Right.Dps();
      var bottom = (int)Flex.Margin.Bottom.Dps();

      if(layout.LeftMargin != left || layout.TopMargin != top ||
         layout.RightMargin != right || layout.BottomMargin != bottom)
         layout.SetMargins(left, top, right, bottom);

      if(!NativeView.IsLayoutRequested)
         NativeView.RequestLayout();
   }

   public virtual void SetNativePadding()
   {

   }

   /// <summary>
   /// Base handlers get first chance, and SaveEnabled is turned off before any property is applied.
   /// The four background properties share one case because each rebuilds the whole drawable from
   /// all four current values.
   /// </summary>
   public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
   {
      if(base.SetNativeProperty(propertyName))
         return true;

      NativeView.SaveEnabled = false;

      switch (propertyName)
      {
         case nameof(Visibility):
            NativeView.Visibility = VUtils.Visibility(Visible);
            return true;

         case nameof(CornerRadius):
         case nameof(BorderWidth):
         case nameof(BorderColor):
         case nameof(BgColor):
            NativeView.Background = new RadiusDrawable(BgColor.ToColor(), CornerRadius, BorderColor.ToColor(), BorderWidth);
            return true;

         case nameof(Opacity):
            NativeView.Alpha = (float)Opacity;
            return true;
      }

      return false;
   }

   public virtual void OnDetachNative()
   {
      // Removes the handler that Attach added when Tapped was set.
      if(NativeView != null)
         NativeView.Click -= HandleClick;
   }

   #endregion

   #region Resuable State Management

   /// <summary>
   /// Native work is skipped when the base says so, when there is no native view yet, or while the
   /// root page is detaching.
   /// </summary>
   protected override bool IgnoreNativeCalls =>
      base.IgnoreNativeCalls || NativeView == null || (RootLayout?.IsDetaching ?? false);

   public virtual NativeUIBatcher Batcher => RootLayout?.Batcher;

   /// <summary>
   /// Batching applies when a batcher exists and the caller is either off the UI thread, or on it
   /// but outside the batcher's own UI-thread pass; otherwise changes go straight to the view.
   /// </summary>
   protected override bool BatchNativeCalls =>
      Batcher != null && (!VUtils.CurrentThreadIsUi || !Batcher.IsCallerOfUIThread);

   protected void AssignAndSet<T>(ref T prop, T value, [CallerMemberName] string propName = "")
   {
      // The equality check, null included, avoids native work for unchanged values; for example,
      // setting Opacity to 1.0 on a new element queues nothing.
      if(prop == null ? value == null : prop.Equals(value))
         return;

      prop = value;

      QueueNativeSet(propName);
   }

   protected override void QueueNativeSet(string propName)
   {
      // When batched, properties that affect layout also queue a layout pass; when not batched,
      // the property is applied at once.
      if (BatchNativeCalls)
      {
         Batcher.QueueSetter(this, propName);

         if(PropertyNeedsLayout(propName))
            Batcher.QueueLayout(this, propName);

         return;
      }

      SetNativeProperty(propName);
   }

   /// <summary>
   /// Acts only when batching; otherwise no layout is queued here.
   /// </summary>
   public void QueueLayout(string propName, bool viewportOnly = false)
   {
      if (BatchNativeCalls)
         Batcher.QueueLayout(this, propName, viewportOnly);
   }

   /// <summary>
   /// Visibility, VisibilityFn and BgColor trigger layout; subclasses can widen this set.
   /// </summary>
   protected virtual bool PropertyNeedsLayout(string propName) => propName.In(nameof(Visibility), nameof(VisibilityFn), nameof(BgColor));

   public void QueueNativeCall([CallerMemberName] string methodName = "")
   {
      QueueNativeCall(null, methodName);
   }

   public void QueueNativeCall(object[] parameters, [CallerMemberName] string methodName = "")
   {
      if (BatchNativeCalls)
      {
         Batcher.QueueCall(this, parameters, methodName);
         return;
      }

      InvokeNative(parameters, methodName);
   }

   /// <summary>
   /// AppConfig.Navigation must be set. A null action, or an expired session, drops the action;
   /// otherwise it runs on the root's input worker, or inline when there is none, such as for an
   /// element not yet under a page.
   /// </summary>
   public void ScheduleInput(Action action)
   {
      if(action == null)
         return;

      // Always check for session refresh when navigating forward
      if (AppConfig.Navigation.CheckSessionExpired())
         return;

      if (RootLayout?.InputWorker != null)
         RootLayout.InputWorker.Queue(action);
      else
         action();
   }

   #endregion

   #region Debug

   public string DebugName =>
      Name.HasValue() ? $"{Name}<{GetType().Name}>" : GetType().Name;

   /// <summary>
   /// Excluded wins over visibility, and a Gone element prints only Gone.
   /// </summary>
   private string FlexFrameString
   { get {
      if(!Excluded)
         if (Visibility != Visibility.Gone)
            return $"x:{Flex?.Frame[0]:0.##} y:{Flex?.Frame[1]:0.##} w:{Flex?.Frame[2]:0.##} h:{Flex?.Frame[3]:0.##}" +
                   (Flex?.Margin.Empty == false ? $" ml:{Flex.Margin.Left} mt:{Flex.Margin.Top} mr:{Flex.Margin.Right} mb:{Flex.Margin.Bottom}" : string.Empty) +
                   (Flex?.Padding.Empty == false ? $" pl:{Flex.Padding.Left} pt:{Flex.Padding.Top} pr:{Flex.Padding.Right} pb:{Flex.Padding.Bottom}" : string.Empty) +
                   (Visibility != Visibility.Visible ? $" v:{Visibility}" : string.Empty);
         else
            return "Gone";
      else
         return $"Excluded({(IsAttached ? "Attached" : "Not Attached")})";
   } }

   /// <summary>
   /// Adds the first three letters of the direction for containers, grow and shrink when they
   /// differ from 0 and 1, up to 50 characters of text, and the background and radii when set.
   /// </summary>
   public override string ToString() =>
      $"{DebugName} {{{FlexFrameString}{(this is IFlexContainer ? " d:" + Flex?.Direction.ToString().Substring(0, 3) : string.Empty)}" +
      $"{(Flex?.Grow != 0f ? " g:" + Flex?.Grow : string.Empty)}" +
      $"{(Flex?.Shrink != 1f ? " s:" + Flex?.Shrink : string.Empty)}" +
      $"{(this is VTextControl textControl && textControl.Text.HasValue() ? " t:" + textControl.Text.SubstringSafe(0, 50) : string.Empty)}" +
      $"{(BgColor.HasValue() ? " bg:" + BgColor : string.Empty)}" +
      $"{(CornerRadius.Radius > 0 ? $" r:{CornerRadius.TopLeftValue},{CornerRadius.TopRightValue},{CornerRadius.BottomLeftValue},{CornerRadius.BottomRightValue}" : string.Empty)}" +
   "}";

   protected virtual string DumpNativeElement() => VUtils.DumpNative(NativeView);

   /// <summary>
   /// An exception from the recursive walk, such as one caused by the tree changing mid-walk, is
   /// returned as a message instead of propagating.
   /// </summary>
   public string DumpElementTree(int level = 0, bool testMode = false, bool? nativeOnly = null)
   {
      try
      {
         return DumpElementTreeInternal(level, testMode, nativeOnly);
      }
      catch(Exception ex)
      {
         return $"Failed, prolly due to VUI mutation ({ex.Message})";
      }
   }

   /// <summary>
   /// Each level indents by three spaces. nativeOnly null omits native info, true replaces the
   /// element line with the native dump, and false appends it. Children of invisible elements are
   /// skipped. In test mode an image polls every 100 ms until its file is no longer downloading,
   /// then waits 100 ms more; list views add at most their first 10 items.
   /// </summary>
   public string DumpElementTreeInternal(int level = 0, bool testMode = false, bool? nativeOnly = null)
   {
      var dump = new string(' ', level * 3) ??  "";

      if(testMode)
         dump = $"{dump}{DebugName} {{{(Visibility != Visibility.Gone ? FlexFrameString ?? "" : "Gone")}}}";
      else
         dump += ToString();

      dump += "\n";

      if(nativeOnly is { } native)
      {
         var nativeDump = new string(' ', level * 3) + DumpNativeElement() + "\n";
         if(native == true)   dump  = nativeDump;
         else                 dump += nativeDump;
      }

      if(!Visible)
         return dump;

      if (testMode)
      {
         // Load images - asynch, so need to wait until all rendered
         if (this is VImage { Url: { } url } && url.HasValue())
         {
            while (FileLoader.RequestFilePath(url) == "DOWNLOADING")
               Thread.Sleep(100);

            Thread.Sleep(100);
         }
      }

      level++;
      if (this is IFlexContainer container)
         foreach (VVisualElement child in container.Children)
            dump += child.DumpElementTree(level, testMode, nativeOnly);

      if(testMode && this is VListView list)
      {
         var visibleItems = 0;
         foreach (VListItem item in list)
         {
            dump += item.DumpElementTree(level, testMode, nativeOnly);

            if (++visibleItems == 10)
               break;
         }
      }

      return dump;

   }

   public override string DumpElementTreeTest => DumpElementTree(0, true);

   #endregion

   #region IDisposable Members - Android equivalent of UI Dispose

   public override void OnDetach()
   {
      // Native cleanup is queued on the UI thread of the root's context; with no root or no
      // context it is never queued and NativeView stays set.
      RootLayout?.Context?.QueueOnUiThread(() =>
      {
         OnDetachNative();
         NativeView = null;
      });

      base.OnDetach();
   }
   public override void Dispose()
   {
      // Parent and root links are broken before base disposal.
      _root = null;
      _parent = null;
      base.Dispose();
   }
   #endregion
}
