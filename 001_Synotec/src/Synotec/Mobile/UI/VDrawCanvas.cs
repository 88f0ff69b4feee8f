/*
 * Hosts a native finger-drawing view as a control, with an optional background image or icon, a
 * stroke color and image or text annotations placed over the drawing. Commands such as Clear,
 * PickColor and the annotation calls queue a native call that InvokeNative later dispatches by
 * name to the DrawView, while SetNativeProperty pushes property changes to it. Native touch,
 * stroke-color and draw-update events come back through handlers wired in Attach and removed in
 * OnDetachNative, and become the ColorChanged and DrawingUpdated callbacks on the UI thread.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Synotec.Common;
using Synotec.Common.Utils;
using SyneLix;
using SyneLix.Activities;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.UI
{
    public class VDrawCanvas : VControl
    {
        /// <summary>
        /// Set when an annotation call is queued and cleared by Clear, CommitAnnotation,
        /// CancelAnnotation and SaveImage, so it follows requested rather than confirmed native
        /// state.
        /// </summary>
        public bool IsAnnotating { get; set; }
        public VDrawCanvas() { }
        public VDrawCanvas(string name) : this() { Name = name; }
        public string StrokeColor { get; set; }
        public string DrawBgPath
        {
            // A DrawBgPathFn, when set, replaces the stored value on every read.
            get { return DrawBgPathFn != null ? DrawBgPathFn(this) : _DrawBgPath; }
            set { AssignAndSet(ref _DrawBgPath, value); }
        }
        public Func<VDrawCanvas, string> DrawBgPathFn { get; set; }
        private string _DrawBgPath;

        public string Icon
        {
            get { return IconFn != null ? IconFn(this) : _Icon; }
            set { AssignAndSet(ref _Icon, value); }
        }
        public Func<VDrawCanvas, string> IconFn { get; set; }
        private string _Icon;

        public bool InStretchMode
        {
            get { return _InStretchMode; }
            set { AssignAndSet(ref _InStretchMode, value); }
        }
        /// <summary>
        /// Used only when DrawingUpdated is set; each drawing update then also queues a save to
        /// this path.
        /// </summary>
        public string SaveFilePathOnDrawingUpdated { get; set; }
        private bool _InStretchMode;
        
        public override View ToNative()
        {
            // Background path and stroke color are read once here to build the native view.
            var drawView = new DrawView(GetContext(), DrawBgPath, strokeColor: StrokeColor);
            Attach(drawView);
            return drawView;
        }

        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            UpdateUI(false);
            // The element must be the DrawView built by ToNative.
            var drawView = element as DrawView;
            drawView.Touch += OnTouch;
            drawView.StrokeColorChanged += HandleStrokeColorChanged;
            
            // The draw-update handler is only hooked if DrawingUpdated is set before attach;
            // assigning it later does not hook it.
            if (DrawingUpdated != null)
            {
                drawView.DrawUpdate += HandleDrawUpdate;
            }
        }

        private void OnTouch(object sender, View.TouchEventArgs e)
        {
            if (GetContext() is FormActivity formActivity)
            {
                // Form touch handling is suppressed for the whole stroke and restored on
                // finger-up or cancel, so drawing does not also scroll or tap the form.
                formActivity.IgnoreTouches = e.Event.Action != MotionEventActions.Up && e.Event.Action != MotionEventActions.Cancel;
            }
            
            (sender as DrawView).OnTouch(sender as View, e.Event);
        }

        void HandleStrokeColorChanged(object sender, ColorChangedEventArgs args)
        {
            // Formats the color as uppercase hex without alpha: R=255, G=0, B=128 gives "#FF0080".
            StrokeColor = $"#{args.Color.R:X2}{args.Color.G:X2}{args.Color.B:X2}";
            // Runs ColorChanged directly on the activity's UI thread, without the RecordUIEvent
            // and ScheduleInput steps of OnColorChanged.
            DroidUtils.CurrentActivity.RunOnUiThread(() =>
            {
                ColorChanged?.Invoke(this);
            });
        }

        void HandleDrawUpdate(object sender, EventArgs e)
        {
            // Updates are ignored unless the native view reports that drawing actually occurred.
            if (NativeView is DrawView nativeDrawView && nativeDrawView.DrawOccurred)
            {
                DroidUtils.CurrentActivity.RunOnUiThread(() =>
                {
                    OnDrawingUpdated();
                });
            }
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            if (base.InvokeNative(parameters, methodName))
                return true;
            var draw = NativeView as DrawView;
            if (draw == null) return false;
            switch (methodName)
            {
                case nameof(Clear):
                    // clearBg arrives as parameters[0] and is parsed from its string form; null or
                    // unparsable means false, keeping the background.
                    draw.ClearCanvas(parameters[0]?.ToString()?.ToBoolOrNull() ?? false);
                    break;
                case nameof(PickColor):
                    // parameters[0] is the dialog title and parameters[1] the selected color
                    // string, converted to a color.
                    draw.PickColor(parameters[0] as string, (parameters[1] as string).ToColor());
                    break;
                case nameof(SaveImage):
                    draw.SaveImage(parameters[0] as string, parameters[1] as string, parameters[2] as int?);
                    break;
                case nameof(AddAnnotationImage):
                    var anno = parameters[0] as VImage;
                    // The image is loaded from the VImage's icon, tinted with its IconTint, and
                    // passed along with the icon name.
                    draw.AddAnnotation(DroidImageLoader.GetIconImage(anno.Icon, true, anno.IconTint.ToColor()), anno.Icon);
                    break;
                case nameof(AddAnnotationText):
                    // Only the label text is passed; a null label gives null text.
                    draw.AddAnnotationText((parameters[0] as VLabel)?.Text);
                    break;
                case nameof(CommitAnnotation):
                    draw.CommitAnnotation();
                    break;
                case nameof(CancelAnnotation):
                    draw.RemoveAnnotation();
                    break;
                default: return false;
            }
            return true;
        }

        public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
                return true;
            var draw = NativeView as DrawView;
            if (draw == null)
                return false;
            switch (propertyName)
            {
                case nameof(BgColor):
                    draw.SetBackgroundColor(BgColor.ToColor());
                    break;
                // Icon is resolved to a custom icon path if one exists; an empty Icon leaves the
                // current image unchanged.
                case nameof(Icon):
                    if (Icon.HasValue())
                    {
                        draw.UpdateImage(FileLoader.GetCustomIconPathIfExists(Icon));
                    }
                    break;
                case nameof(DrawBgPath):
                    // An icon takes precedence: the background path is applied only while Icon is
                    // empty, and an empty path changes nothing.
                    if (!Icon.HasValue() && DrawBgPath.HasValue())
                    {
                        draw.UpdateImage(DrawBgPath);
                    }
                    break;
                case nameof(InStretchMode):
                    draw.InStretchMode = InStretchMode;
                    break;
                default: return false;
            }
            return true;
        }

        public override void OnDetachNative()
        {
            if (NativeView is DrawView draw)
            {
                draw.Touch -= OnTouch;
                draw.DrawUpdate -= HandleDrawUpdate;
                draw.StrokeColorChanged -= HandleStrokeColorChanged;
            }
            base.OnDetachNative();
        }
        public Action<VDrawCanvas> DrawingUpdated { get; set; }
        public virtual void OnDrawingUpdated()
        {
            // Without a DrawingUpdated callback nothing happens, the automatic save included.
            if (DrawingUpdated == null) return;
            if (SaveFilePathOnDrawingUpdated.HasValue())
            {
                // The save is queued to the UI thread, so it is requested, not finished, before
                // the callback is scheduled.
                SaveImage(SaveFilePathOnDrawingUpdated);
            }
            ScheduleInput(() =>
            {
                DrawingUpdated?.Invoke(this);
            });
        }
        
        public Action<VDrawCanvas> ColorChanged { get; set; }
        /// <summary>
        /// Records the color string as a UI event and stores it before ColorChanged is scheduled.
        /// </summary>
        public virtual void OnColorChanged(string color)
        {
            RecordUIEvent(color);
            StrokeColor = color;
            if (ColorChanged != null)
            {
                ScheduleInput(() =>
                {
                    ColorChanged?.Invoke(this);
                });
            }
        }
        public void Clear(bool clearBg = false)
        {
            // Reaches InvokeNative's Clear case with clearBg as the only parameter.
            QueueNativeCall(new object[] { clearBg });
            IsAnnotating = false;
        }
        public void PickColor(string title, string selectedColor) => QueueNativeCall(new[]{title, selectedColor});
        public void AddAnnotationImage(VImage anno)
        {
            QueueNativeCall(new object[]{anno});
            IsAnnotating = true;
        }

        public void AddAnnotationText(VLabel text)
        {
            QueueNativeCall(new object[]{text});
            IsAnnotating = true;
        }
        public void CommitAnnotation()
        {
            QueueNativeCall();
            IsAnnotating = false;
        }
        public void CancelAnnotation()
        {
            QueueNativeCall();
            IsAnnotating = false;
        }

        public void SaveImage(string toPath, string fromPath = null, int? resizeTo = null)
        {
            // Bypasses QueueNativeCall and runs InvokeNative on the UI thread; without a root
            // layout or context nothing is saved, yet IsAnnotating is still cleared.
            RootLayout?.Context?.QueueOnUiThread(() =>
            {
                InvokeNative(new object[] {toPath, fromPath, resizeTo}, nameof(SaveImage));
            });
            IsAnnotating = false;
        }

        //Set
        public VDrawCanvas Set(string bgColor = null,
            bool? excluded = null,
            string drawBgPath = null,
            Func<VControl, bool> enabledFn = null,
            bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null,
            Func<VDrawCanvas, string> drawBgPathFn = null,
            Action<VDrawCanvas> colorChanged = null,
            Func<VDrawCanvas, string> iconFn = null,
            string strokeColor = null,
            Action<VDrawCanvas> drawingUpdated = null,
            bool? enabled = null,
            string borderColor = null,
            int? borderWidth = null,
            string saveFilePathOnDrawingUpdated = null)
        {
            // Each argument left null keeps its current value; visible is converted to a
            // Visibility value.
            BgColor = bgColor ?? this._BgColor;
            Enabled = enabled ?? Enabled;
            EnabledFn = enabledFn ?? EnabledFn;
            Visibility = visible != null ? visible.Value.ToVisibility() : _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            Excluded = excluded ?? Excluded;
            // When drawBgPath is null the getter is read back, so an existing DrawBgPathFn's
            // current result is written into the stored path.
            DrawBgPath = drawBgPath ?? DrawBgPath;
            DrawBgPathFn = drawBgPathFn ?? DrawBgPathFn;
            IconFn = iconFn ?? IconFn;
            StrokeColor = strokeColor ?? this.StrokeColor;
            DrawingUpdated = drawingUpdated ?? DrawingUpdated;
            EnabledFn = enabledFn ?? EnabledFn;
            BorderColor = borderColor ?? BorderColor;
            BorderWidth = borderWidth ?? BorderWidth;
            ColorChanged = colorChanged ?? ColorChanged;
            SaveFilePathOnDrawingUpdated = saveFilePathOnDrawingUpdated ?? SaveFilePathOnDrawingUpdated;
            return this;
        }
    }
}
