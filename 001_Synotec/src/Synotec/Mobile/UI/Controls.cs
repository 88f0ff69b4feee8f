/*
 * Defines three virtual controls: a text label, an image and an editable text box. Each one builds
 * an Android view in ToNative, attaches it, and pushes property changes to it through
 * SetNativeProperty. SetNativeProperty lets the base class try first and returns true once a
 * property has been handled. Most property getters return the result of their ...Fn delegate when
 * one is assigned, and fall back to the stored field otherwise. The SelfSize callbacks set in the
 * constructors compute an intrinsic width and height for layout. Text box events from the EditText
 * are recorded and forwarded to user callbacks through ScheduleInput, and OnDetachNative unhooks
 * them again.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Text.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Synotec.Common.Utils;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Exception = System.Exception;
using PointF = Android.Graphics.PointF;

namespace Synotec.Mobile.UI
{
	public class VLabel : VTextControl
	{
		/// <summary>
		/// An auto-property, so assigning it does not by itself call SetNativeProperty; the link
		/// settings below are applied only when SetNativeProperty runs with this property's name.
		/// </summary>
		public bool RenderHyperlinks { get; set; }


		public override View ToNative()
		{
			var view = new FendavexTextView(GetContext());

			// The view is attached before it is returned, so the control is already bound to it
			// when the caller receives it.
			Attach(view);
			return view;
		}

		public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
		{
			// Only properties the base class reports as unhandled reach the label-specific code
			// below.
			if (base.SetNativeProperty(propertyName))
				return true;

			// With no native view, or a view of another type, the property is reported as
			// unhandled.
			if (NativeView is not FendavexTextView label)
				return false;

			if (propertyName == nameof(RenderHyperlinks))
			{
				// Only web URLs are auto-linked; turning the flag off sets the mask to None and
				// makes links unclickable.
				label.AutoLinkMask = RenderHyperlinks ? MatchOptions.WebUrls : MatchOptions.None;
				label.LinksClickable = RenderHyperlinks;

				if (RenderHyperlinks)
				{
					// A negative attribute id matches the state being absent, so these four sets
					// cover enabled, disabled, unchecked and checked, and every one maps to the
					// same hyperlink colour.
					var states = new int[][]
					{
						[Android.Resource.Attribute.StateEnabled],
						[-Android.Resource.Attribute.StateEnabled],
						[-Android.Resource.Attribute.StateChecked],
						[Android.Resource.Attribute.StateChecked]
					};

					var colors = new int[] {
						(int)VirtualUI.S.Color_Hyperlink.ToColor(),
						(int)VirtualUI.S.Color_Hyperlink.ToColor(),
						(int)VirtualUI.S.Color_Hyperlink.ToColor(),
						(int)VirtualUI.S.Color_Hyperlink.ToColor()
					};

					ColorStateList myColorList = new ColorStateList(states, colors);
					label.SetLinkTextColor(myColorList);
				}

				// Turning hyperlinks off does not reset the link colour list set earlier; the text
				// is just no longer linked.
				return true;
			}

			return false;
		}

		public VLabel()
		{
			// Defaults are written to the backing fields, bypassing the property setters.
			_FontSize = AppConfig.Styles.FontSize_M;
			_FontColor = AppConfig.Styles.Color_TextDark;
			SelfSize = SelfSizeLabel;
		}

		public VLabel(string name) : this()
		{
			Name = name;
		}

		protected void SelfSizeLabel(ref float w, ref float h)
		{
			// With empty text, w and h are left untouched, so the text adds no intrinsic size.
			if (!Text.HasValue())
				return;

			SelfSizeTextControl(ref w, ref h);
		}


		/// <summary>
		/// Each null argument keeps the current value. Text, colours, font and size fall back to
		/// their backing fields, so a value produced by TextFn is not copied into _Text. The method
		/// returns this for chaining.
		/// </summary>
		public VLabel Set(
			string text = null,
			string fontColor = null,
			FontStyle? fontStyle = null,
			int? fontSize = null,
			string bgColor = null,
			Func<VControl, bool> enabledFn = null,
			Func<VTextControl, string> textFn = null,
			bool? visible = null,
			Func<VVisualElement, bool> visibleFn = null,
			Visibility? visibility = null,
			bool? excluded = null,
			int? minLines = null,
			int? maxLines = null,
			Action tapped = null,
			int? index = null,
			bool? hyperlinks = null)
		{
			Text = text ?? _Text;
			TextFn = textFn ?? TextFn;
			BgColor = bgColor ?? _BgColor;
			FontColor = fontColor ?? _FontColor;
			FontStyle = fontStyle ?? _FontStyle;
			FontSize = fontSize ?? _FontSize;
			EnabledFn = enabledFn ?? EnabledFn;
			Visibility = visibility ?? _Visibility;
			Visibility = visible != null ? visible.Value.ToVisibility() : _Visibility;
			VisibleFn = visibleFn ?? VisibleFn;
			Excluded = excluded ?? Excluded;
			MinLines = minLines ?? MinLines;
			MaxLines = maxLines ?? MaxLines;
			Tapped = tapped ?? Tapped;
			Index = index ?? Index;
			RenderHyperlinks = hyperlinks ?? RenderHyperlinks;

			return this;
		}
	}

	public class VImage : VVisualElement
	{
		string _Path;
		bool _IsReadOnly;
		bool _AutoFitToScreen;
		bool _ScaleUpImage;
		string _Icon;
		string _IconTint;
		string _Url;
		int _Size;
		bool _allowZoom;

		/// <summary>
		/// The returned array holds the width at index 0 and the height at index 1, as read in
		/// SelfSizeImage.
		/// </summary>
		int[] GetSizeNative(string filePath)
		{
			return DroidImageLoader.FastImageSize(filePath);
		}

		public override View ToNative()
		{
			ImageView imView;

			// PhotoView is assigned to an ImageView variable, so the zoomable view is handled by
			// the same ImageView code in SetNativeProperty.
			if (AllowZoom)
			{
				imView = new ImageViews.Photo.PhotoView(GetContext());
			}
			else
			{
				imView = new ImageView(GetContext());
			}

			Attach(imView);
			return imView;
		}


		public override void Attach(View element, bool isReuse = false)
		{
			base.Attach(element, isReuse);
			// Runs after binding so the current image properties reach both new and reused views.
			UpdateUI(false);
		}

		public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
		{
			if (base.SetNativeProperty(propertyName))
				return true;

			if (NativeView is not ImageView imageView)
				return false;

			// When Icon, Path and Url are all empty, a change to any property clears the image.
			if (!Icon.HasValue()
				&& !Path.HasValue()
				&& !Url.HasValue())
			{
				imageView.SetImageBitmap(null);
				return true;
			}

			// The precedence is Icon, then Path, then Url; the lower branches return early while a
			// higher source has a value.
			if (propertyName == nameof(Icon))
			{
				if (!Icon.HasValue())
					return true;

				var icon = DroidImageLoader.GetIconImage(Icon, tint: IconTint.ToColor());
				try
				{
					imageView.SetImageDrawable(icon);
					// A positive Size is in dp, for example 24 becomes 24.Dps(); zero or negative
					// uses the configured icon size.
					var dims = Size > 0 ? Size.Dps() : AppConfig.Styles.IconSize.Dps();
					icon.SetBounds(0, 0, dims, dims);
				}
				finally
				{
					// The drawable wrapper is disposed once it has been handed to the view and
					// given its bounds.
					icon?.Dispose();
				}
				return true;
			}

			if (propertyName == nameof(Path))
			{
				if (Icon.HasValue())
					return true;

				if (Path.HasValue())
				{
					// Assets are resolved by file name without its extension, so "images/logo.png"
					// is looked up as "logo".
					if (FileLoader.IsAsset(Path))
					{
						var name = System.IO.Path.GetFileNameWithoutExtension(Path);
						imageView.SetImageResource(DroidUtils.ResourceDrawableIds[name]);
						return true;
					}

					// The smaller screen dimension is the target width, so one value serves both
					// portrait and landscape.
					var targetWidth = Math.Min(AppConfig.DeviceInfo.ScreenWidth.Dps(), AppConfig.DeviceInfo.ScreenHeight.Dps());
					using var bmp = DroidUtils.LoadAndResizeBitmap(Path, targetWidth);
					// A null bitmap leaves the previous image in place; the using declaration
					// disposes the wrapper at the end of the block.
					if (bmp != null)
						imageView.SetImageBitmap(bmp);
				}

				return true;
			}

			if (propertyName == nameof(Url))
			{
				// The URL is shown only when neither an icon nor a path is set.
				if (!Icon.HasValue()
					&& !Path.HasValue()
					&& Url.HasValue())
				{
					using var img = DroidImageLoader.RequestImage(Url);
					imageView.SetImageDrawable(img);
				}

				return true;
			}
			return false;
		}

		public VImage()
		{
			// Defaulting to true lets small images be enlarged to fill a given width or height.
			SelfSize = SelfSizeImage;
			ScaleUpImage = true;
		}

		public VImage(string name) : this()
		{
			Name = name;
		}

		/// <summary>
		/// Static, so it is shared by every VImage and keyed by local file path; only sizes with
		/// both dimensions positive are stored, so failed reads are tried again on the next layout.
		/// </summary>
		static Dictionary<string, int[]> _sizeCache = new();

		/// <summary>
		/// Adjusts w and h in place. It returns without changes when both dimensions are fixed by
		/// flex settings or both arguments are already set.
		/// </summary>
		private void SelfSizeImage(ref float w, ref float h)
		{
			//	Only do it for unset ones
			if ((FlexEngine.IsSet(Flex.Width) && FlexEngine.IsSet(Flex.Height))
				|| (w.IsSet() && h.IsSet()))
				return;

			if (Icon.HasValue())
			{
				// A negative Size gives the icon no intrinsic size; zero uses
				// VirtualUI.S.IconSize. Only the dimensions not fixed by flex are written, in the
				// value's own units with no Dps conversion.
				if (Size < 0)
					return;

				var a = Size == 0 ? VirtualUI.S.IconSize : Size;
				if (!FlexEngine.IsSet(Flex.Width))
					w = a;
				if (!FlexEngine.IsSet(Flex.Height))
					h = a;

				return;
			}

			if (!Path.HasValue() && !Url.HasValue())
				return;

			//	Load image
			var filePath = Path;
			if (!Path.HasValue())
			{
				// RequestFilePath can return the markers "DOWNLOADING" or "FAILED" instead of a
				// path, and then no size is produced yet.
				filePath = FileLoader.RequestFilePath(Url);
				if (filePath.In("DOWNLOADING", "FAILED"))
					return;
			}

			if (!_sizeCache.TryGetValue(filePath, out var size))
			{
				size = GetSizeNative(filePath);
                if(size[0] > 0 && size[1] > 0)
                    _sizeCache.Add(filePath, size);
            }

			// A size that could not be read leaves w and h unchanged.
			if (size[0] == 0 && size[1] == 0)
				return;

			// A positive width wins over height. For a 400x200 image with w=100, zoom is 0.25,
			// giving 100x50. With only h=300, zoom is 1.5, giving 600x300, or 400x200 when
			// ScaleUpImage is false.
			var zoom = 1f;
			if (w > 0)
			{
				zoom = w / size[0];
			}
			else if (h > 0)
			{
				zoom = h / size[1];
			}
			if (zoom > 1 && !ScaleUpImage)
				zoom = 1;

			w = size[0] * zoom;
			h = size[1] * zoom;
		}

		// Gets and sets any Path that has been set on control

		public string Path
		{
			get
			{
				// When PathFn is assigned, its result replaces the stored value; the setter still
				// writes _Path, which is used again once PathFn is cleared.
				if (PathFn == null)
					return _Path;

				return PathFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _Path, value);
			}
		}


		// Gets and sets  a function to return the Path
		public Func<VImage, string> PathFn { get; set; }

		public bool IsReadOnly
		{
			get
			{
				if (IsReadOnlyFn == null)
					return _IsReadOnly;

				return IsReadOnlyFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _IsReadOnly, value);
			}
		}

		public Func<VImage, bool> IsReadOnlyFn { get; set; }

		// Gets and sets whether to fit the image to the screen
		public bool AutoFitToScreen
		{
			get
			{
				if (AutoFitToScreenFn == null)
					return _AutoFitToScreen;

				return AutoFitToScreenFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _AutoFitToScreen, value);
			}
		}


		// Gets and sets  a function to return AutoFitToScreen
		public Func<VImage, bool> AutoFitToScreenFn { get; set; }

		// Gets and sets whether to image can be up scaled
		public bool ScaleUpImage
		{
			get
			{
				if (ScaleUpImageFn == null)
					return _ScaleUpImage;

				return ScaleUpImageFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _ScaleUpImage, value);
			}
		}


		// Gets and sets  a function to return ScaleUpImage
		public Func<VImage, bool> ScaleUpImageFn { get; set; }

		// Gets and sets the icon to use
		public string Icon
		{
			get
			{
				if (IconFn == null)
					return _Icon;

				return IconFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _Icon, value);
			}
		}


        // Gets and sets  a function to return Icon
        public Func<VImage, string> IconFn { get; set; }

        // Gets and sets the icon tint
        public string IconTint
        {
            get
            {
                if (IconTintFn == null)
                    return _IconTint;

                return IconTintFn.Invoke(this);
            }
            set
            {
                this.AssignAndSet(ref _IconTint, value, nameof(IconTint));
            }
        }


        // Gets and sets  a function to return IconTint
        public Func<VImage, string> IconTintFn { get; set; }


        /// <summary>
        /// Sets a Image control's image url
        /// </summary>
		public string Url
		{
			get
			{
				if (UrlFn == null)
					return _Url;

				return UrlFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _Url, value, nameof(Url));
			}
		}


		// Gets and sets  a function to return Url
		public Func<VImage, string> UrlFn { get; set; }

		public int Size
		{
			get
			{
				if (SizeFn == null)
					return _Size;

				return SizeFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _Size, value, nameof(Size));
			}
		}

		public Func<VImage, int> SizeFn { get; set; }

		public bool AllowZoom
		{
			// Read in ToNative to choose the view type; SetNativeProperty here has no branch for
			// it.
			get { return _allowZoom; }
			set
			{
				this.AssignAndSet(ref _allowZoom, value, nameof(AllowZoom));
			}
		}

		/// <summary>
		/// Each null argument keeps the current value. AutoFitToScreen falls back to its getter, so
		/// an AutoFitToScreenFn result is stored into the field when the argument is null.
		/// </summary>
		public VImage Set(
			string icon = null,
			int? size = null,
			string iconTint = null,
			string path = null,
			Func<VImage, string> pathFn = null,
			string url = null,
			bool? excluded = null,
			Action tapped = null,
			Func<VVisualElement, bool> visibleFn = null,
			Func<VImage, bool> isReadOnlyFn = null,
			Func<VImage, string> iconFn = null,
			int? tappedThrottleTimeoutMsOverride = null,
			bool? autoFitToScreen = null)
		{
			Icon = icon ?? _Icon;
			IconFn = iconFn ?? IconFn;
			Size = size ?? _Size;
			IconTint = iconTint ?? _IconTint;
			Path = path ?? _Path;
			PathFn = pathFn ?? PathFn;
			Url = url ?? _Url;
			Excluded = excluded ?? Excluded;
			Tapped = tapped ?? Tapped;
			VisibleFn = visibleFn ?? VisibleFn;
			TappedThrottleTimeoutMsOverride = tappedThrottleTimeoutMsOverride ?? TappedThrottleTimeoutMsOverride;
			IsReadOnlyFn = isReadOnlyFn ?? IsReadOnlyFn;
			AutoFitToScreen = autoFitToScreen ?? AutoFitToScreen;
			IconFn = iconFn ?? IconFn;

			return this;
		}

		protected override bool PropertyNeedsLayout(string propName)
		{
			// These four properties change the intrinsic size computed by SelfSizeImage, so
			// changing them also asks for layout.
			return (base.PropertyNeedsLayout(propName))
				|| propName.In(nameof(Path), nameof(Url), nameof(Size), nameof(Icon));
		}
	}

	public class VTextBox : VTextControl
	{
		/// <summary>
		/// Holds the last input type applied to the EditText so it is reassigned only on change; it
		/// is cleared on detach so the next view receives it.
		/// </summary>
		Android.Text.InputTypes? _inputType = null;
		string _Placeholder;
		InputFormat _InputFormat;
		int _MaxLength;
		bool _DisablePredictiveSpelling;

		public override View ToNative()
		{
			var editText = new EditText(GetContext());
			// Next is the IME action that EditorAction treats as completion.
			editText.ImeOptions = ImeAction.Next;
			editText.Gravity = GravityFlags.Top;
			Attach(editText);
			return editText;
		}

		public override void Attach(View element, bool isReuse = false)
		{
			base.Attach(element, isReuse);
			if (element is EditText editText)
			{
				// Handlers are added on every attach and removed in OnDetachNative.
				editText.TextChanged += HandleTextChanged;
				editText.FocusChange += HandleFocusChanged;
				// The Enter key listener and editor action are hooked only if Completed is already
				// set when the view is attached.
				if (Completed != null)
				{
					var keyListener = new KeyListener(OnCompleted, Keycode.Enter);
					editText.SetOnKeyListener(keyListener);
					editText.EditorAction += EditorAction;
				}
			}
		}

		private void EditorAction(object sender, TextView.EditorActionEventArgs e)
		{
			// Clearing focus ends the edit before completion is signalled.
			if (e.ActionId == ImeAction.Next && sender is EditText editText)
			{
				editText.ClearFocus();
				OnCompleted();
			}
		}

		void HandleTextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is EditText me)
			{
				OnTextChange(me.Text);
			}
		}

		void HandleFocusChanged(object sender, View.FocusChangeEventArgs e)
		{
			if (!(sender is EditText me))
				return;
			if (me.HasFocus)
			{
				OnEditStarted();
				return;
			}

			OnEditEnded();
		}


		public Action<string> TextChanged { get; set; }

		public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
		{
			// Enabled always skips the base class and is handled here. MinLines and MaxLines go to
			// the base class but still fall through to install the scroll listener. Any other
			// property the base class handles returns at once.
			if (!propertyName.In(nameof(Enabled)) && base.SetNativeProperty(propertyName)
				&& !propertyName.In(nameof(MinLines), nameof(MaxLines)))
				return true;

			if (NativeView is not EditText editText)
				return false;

			switch (propertyName)
			{
				case nameof(Placeholder):
					{
						editText.Hint = Placeholder;
						return true;
					}
				case nameof(Enabled):
					{
						// A disabled box can't gain focus or open the long-press menu, and any
						// active edit loses focus.
						editText.FocusableInTouchMode = Enabled;
						editText.Focusable = Enabled;
						editText.LongClickable = Enabled;

						editText.ClearFocus();

						return true;
					}
				case nameof(MaxLength):
					{
						var currFilter = editText.GetFilters()
							.FirstOrDefault(f => f is InputFilterLengthFilter) as InputFilterLengthFilter;

						// No change is made when the current limit already equals MaxLength, or
						// when MaxLength is zero or less and the current filter's limit is 5000.
						if (currFilter?.Max == MaxLength
							|| currFilter?.Max == 5000 && MaxLength <= 0)
							return true;

						if (MaxLength <= 0)
						{
							editText.FiltersRemove(typeof(InputFilterLengthFilter));
							return true;
						}

						editText.FiltersAddOrUpdate(new InputFilterLengthFilter(MaxLength));
						return true;
					}
				case nameof(MaxLines):
				case nameof(MinLines):
					{
						// Multi-line boxes get the scroll listener, for example MaxLines 3 or
						// MinLines 2; MaxLines 1 with MinLines 0 or 1 does not. The case breaks,
						// so the method returns false.
						if ((MaxLines != 1) || (MinLines > 1))
							editText.SetOnTouchListener(new ScrollTouchListener());
						break;
					}
				case nameof(InputFormat):
				case nameof(DisablePredictiveSpelling):
					{
						//	Changing input type erases text - so prevent the event by removing listeners
						editText.TextChanged -= HandleTextChanged;

						// The input type is reassigned only when InputFormat maps to a different
						// value than the one cached.
						if (_inputType != InputFormat.ToInputType())
						{
							_inputType = InputFormat.ToInputType();
							editText.InputType = _inputType.Value;
							editText.SetKeyListenerForInputFormat(InputFormat);
						}

						// Disabling predictive spelling replaces the format's input type with the
						// email-address text variation.
						if (DisablePredictiveSpelling && editText.InputType != (InputTypes.ClassText | InputTypes.TextVariationEmailAddress))
						{
							editText.InputType = InputTypes.ClassText | InputTypes.TextVariationEmailAddress;
						}

						// Resubscribing after the input type change lets later user edits be
						// reported again.
						editText.TextChanged += HandleTextChanged;


						return true;
					}
			}

			return false;
		}

		public override bool InvokeNative(object[] parameters, string methodName)
		{
			if (base.InvokeNative(parameters, methodName))
				return true;

			if (NativeView is not EditText editText)
				return false;

			if (methodName == nameof(Focus))
			{
				// Places the caret at the end before focusing; for the text "abc" the selection is
				// 3.
				editText.SetSelection(editText.Text?.Length ?? 0);
				editText.RequestFocus();
				return true;
			}
			return false;
		}

		public override void OnDetachNative()
		{
			// Unhooks every handler and listener set in Attach and SetNativeProperty while
			// NativeView still refers to the view, then lets the base class detach.
			_inputType = null;

			if (NativeView is EditText editText)
			{
				editText.FocusChange -= HandleFocusChanged;
				editText.TextChanged -= HandleTextChanged;
				editText.EditorAction -= EditorAction;
				editText.SetOnKeyListener(null);
				editText.SetOnTouchListener(null);
			}
			base.OnDetachNative();
		}

		/// <summary>
		/// On Down, the parent is stopped from intercepting so the box scrolls its own text. The
		/// first Move gives control back to the parent when the box can't scroll further in the
		/// drag direction. Returning false leaves the EditText to handle the event too.
		/// </summary>
		public class ScrollTouchListener : Java.Lang.Object, View.IOnTouchListener
		{
			float? initalY;
			public bool OnTouch(View v, MotionEvent e)
			{
				switch (e.Action)
				{
					case MotionEventActions.Down:
						v.Parent.RequestDisallowInterceptTouchEvent(true);
						initalY = e.RawY;
						break;

					case MotionEventActions.Up:
						v.Parent.RequestDisallowInterceptTouchEvent(false);
						v.PerformClick();
						break;

					case MotionEventActions.Move:
						{
							if (initalY != null)
							{
								// CanScrollVertically(-1) is false at the top, and initalY < RawY
								// means the finger moves down; the second half is the same check
								// at the bottom.
								if ((!v.CanScrollVertically(-1) && initalY < e.RawY) || (!v.CanScrollVertically(1) && initalY > e.RawY))
								{
									v.Parent.RequestDisallowInterceptTouchEvent(false);
								}

								// Only the first Move after Down is checked.
								initalY = null;
							}
							break;
						}
				}
				return false;
			}
		}

		public class BackgroundColorDrawable : Drawable
		{
			private Paint paint;
			private RectF rectF;
			private float cornerRadius = 20;
			private float borderThickness = 3.5f;
			private Color insetColour = Color.Green;

			public BackgroundColorDrawable()
			{
				paint = new Paint();
				paint.AntiAlias = true;
				rectF = new RectF();
			}

			public void SetInsetColour(Color insetColour)
			{
				this.insetColour = insetColour;
				InvalidateSelf();
			}

			public void SetBorderThickness(float borderThickness)
			{
				this.borderThickness = borderThickness;
				InvalidateSelf();
			}

			public void SetCornerRadius(float cornerRadius)
			{
				this.cornerRadius = cornerRadius;
				InvalidateSelf();
			}

			public override void Draw(Canvas canvas)
			{
				paint.Color = Color.Transparent;
				rectF.Set(0, 0, canvas.Width, canvas.Height);
				canvas.DrawRoundRect(rectF, cornerRadius, cornerRadius, paint);
			}

			public override int Opacity => 100;

			public override void SetAlpha(int alpha)
			{
			}

			public override void SetColorFilter(ColorFilter colorFilter)
			{
			}
		}


		public VTextBox()
		{
			// Defaults go into backing fields: a single line, white background and all corners
			// rounded. InputFormat goes through its setter.
			_FontSize = AppConfig.Styles.FontSize_M;
			_FontColor = AppConfig.Styles.Color_TextDark;
			_BgColor = "#FFFFFF";
			_maxLines = 1;
			_CornerRadius = VirtualUI.S.CornersAll;
			InputFormat = InputFormat.None;
			SelfSize = SelfSizeTextBox;
		}


		public VTextBox(string name) : this()
		{
			Name = name;
		}

		protected override FlexSettings FlexInit(FlexSettings flex)
		{
			return base.FlexInit(flex);
		}

		protected void SelfSizeTextBox(ref float w, ref float h)
		{
			// Default padding is applied only when no padding has been set.
			if (Flex.Padding.Empty)
				Flex.Padding = VirtualUI.S.TextBoxPadding.All();

			if (ShouldSetWidth(w))
				w = GetTextWidth();

			if (!ShouldSetHeight(float.NaN))
				return;

			// With a line height of 20, MinLines 2 and MaxLines 4, h becomes 40 and then 80, plus
			// vertical padding. When MaxLines is below MinLines, MinLines wins, so MinLines 3 with
			// MaxLines 2 gives 60.
			var lineHeight = GetTextHeight();

			if (MinLines > 0)
				h = MinLines * lineHeight;

			if (MaxLines > 0 && MaxLines >= MinLines)
				h = MaxLines * lineHeight;

			h = h + Flex.Padding.Vertical();
		}

		public void OnTextChange(string newValue)
		{
			// Every change is recorded, even a repeat, but the callback runs only when the text
			// differs from _Text; the new value goes into the backing field, not through the Text
			// setter.
			this.RecordUIEvent(newValue);
			if (_Text == newValue)
				return;
			_Text = newValue;
			if (TextChanged != null)
			{
				// The callback is deferred through ScheduleInput and checked for null again when
				// it runs.
				ScheduleInput(() => TextChanged?.Invoke(newValue));
			}
		}

		public Action EditStarted { get; set; }

		public void OnEditStarted()
		{
			this.RecordUIEvent(NO_PARAM);
			if (EditStarted != null)
			{
				ScheduleInput(() => EditStarted?.Invoke());
			}
		}

		public Action EditEnded { get; set; }

		public void OnEditEnded()
		{
			this.RecordUIEvent(NO_PARAM);
			// Always scheduled, even without EditEnded, because it also re-measures the height for
			// the frame width (Flex.Frame[2]) minus horizontal padding and refreshes the UI when
			// it differs from Flex.Frame[3].
			ScheduleInput(delegate
			{
				EditEnded?.Invoke();
				var W = Flex.Frame[2] - Flex.Padding.Horizontal();
				var H = float.NaN;
				SelfSizeTextBox(ref W, ref H);
				if (H != Flex.Frame[3])
					UpdateUI(false);
			});
		}

		public Action Completed { get; set; }

		public void OnCompleted()
		{
			if (Completed != null)
			{
				ScheduleInput(() => Completed?.Invoke());
			}
		}

		public string Placeholder
		{
			get
			{
				if (PlaceholderFn == null)
					return _Placeholder;

				return PlaceholderFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _Placeholder, value);
			}
		}

		public Func<VTextBox, string> PlaceholderFn { get; set; }

		public InputFormat InputFormat
		{
			get
			{
				if (InputFormatFn == null)
					return _InputFormat;

				return InputFormatFn.Invoke(this);
			}
			set
			{
				this.AssignAndSet(ref _InputFormat, value);
			}
		}

		public Func<VTextBox, InputFormat> InputFormatFn { get; set; }

		public int MaxLength
		{
			get { return _MaxLength; }
			set { this.AssignAndSet(ref _MaxLength, value); }
		}

		public bool DisablePredictiveSpelling
		{
			get { return _DisablePredictiveSpelling; }
			set { this.AssignAndSet(ref _DisablePredictiveSpelling, value); }
		}

		/// <summary>
		/// Each null argument keeps the current value; unlike the other Set methods this one
		/// returns nothing, so it can't be chained.
		/// </summary>
		public void Set(string text = null,
			string placeholder = null,
			Func<VTextBox, string> placeholderFn = null,
			int? fontSize = null,
			Action<string> textChanged = null,
			Action completed = null,
			Action editStarted = null,
			Action editEnded = null,
			bool? visible = null,
			Func<VVisualElement, bool> visibleFn = null,
			Func<VControl, bool> enabledFn = null,
			int? maxLength = null,
			bool? disablePredictiveSpelling = null,
			CornerRadius cornerRadius = null,
			Func<VVisualElement, CornerRadius> cornerRadiusFn = null,
			bool? excluded = null)
		{
			Excluded = excluded ?? Excluded;
			Text = text ?? _Text;
			Placeholder = placeholder ?? _Placeholder;
			PlaceholderFn = placeholderFn ?? PlaceholderFn;
			FontSize = fontSize ?? _FontSize;
			TextChanged = textChanged ?? TextChanged;
			EditStarted = editStarted ?? EditStarted;
			EditEnded = editEnded ?? EditEnded;
			Visible = visible ?? Visible;
			VisibleFn = visibleFn ?? VisibleFn;
			EnabledFn = enabledFn ?? EnabledFn;
			Completed = completed ?? Completed;
			MaxLength = maxLength ?? MaxLength;
			DisablePredictiveSpelling = disablePredictiveSpelling ?? DisablePredictiveSpelling;
			CornerRadius = cornerRadius ?? CornerRadius;
			CornerRadiusFn = cornerRadiusFn ?? CornerRadiusFn;
		}
	}
}
