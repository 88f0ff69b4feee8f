/*
 * Draws a short label as white centered text on a rounded colored shape and overlays it on another
 * view. ApplyToTarget puts a FrameLayout either inside a tab or in the target's place. The badge
 * goes into that FrameLayout, where ApplyLayout anchors it to a corner or the center and
 * ApplyBackground paints its shape. Later changes to Alignment or BackgroundColor rerun the
 * matching step.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Synotec.Common.Utils;
using SyneLix.Utils;
using Boolean = System.Boolean;
using Int32 = System.Int32;
using String = System.String;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using Math = System.Math;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Util;
using SyneLix.UI;

public class FendavexBadgeView : FendavexTextView
{
	/// <summary>
	/// Every container this class creates gets this one id, computed once per process from the
	/// string's hash.
	/// </summary>
	public static readonly int CONTAINERID = "BadgeViewContainer".GetHashCode();

	Color _backgroundColor;

	BadgeAlignment _Alignment;

	public FendavexBadgeView(Context context) 
		: base(context)
	{
		this._backgroundColor = Color.Red;

		// The field is set directly, so the layout parameters are first applied in ApplyToTarget
		// rather than here.
		_Alignment = BadgeAlignment.TopRight;
		// Goes through the TextSize override below, which also sets the minimum badge size.
		TextSize = 13;

		SetTypeface(null, TypefaceStyle.Normal);

		this.SetPadding(DroidUtils.Dps(4), 0, DroidUtils.Dps(5), 0);
		SetTextColor(Color.White);
		Gravity = Android.Views.GravityFlags.Center;
	}

	public void
	ApplyToTarget(
		Context context,
		View target,
		int tabIndex = 0
	) {

		var container = new FrameLayout(context) {
			Id = CONTAINERID
		};

		ApplyLayout();
		ApplyBackground();

		var tabWidget = target as TabWidget;
		if( tabWidget != null ) {
			var tabView = tabWidget.GetChildTabViewAt(tabIndex) as ViewGroup;

			// For a tab, the container fills the tab view and the tab's own content stays where it
			// is.
			tabView.AddView(container, new ViewGroup.LayoutParams(
				ViewGroup.LayoutParams.MatchParent,
				ViewGroup.LayoutParams.MatchParent));

			container.AddView(this);
		} else {
			var targetParent = target.Parent as ViewGroup;

			if( targetParent == null ) {
				throw new ArgumentException("Target must have Parent of type ViewGroup");
			}

			int targetIndex = targetParent.IndexOfChild(target);

			// The target keeps its place: the new container is inserted at the target's old index,
			// and the target fills it with its padding cleared.
			target.LayoutParameters = new FrameLayout.LayoutParams(
				ViewGroup.LayoutParams.MatchParent,
				ViewGroup.LayoutParams.MatchParent
			);

			target.SetPadding(0, 0, 0, 0);

			// Lifts the badge above the target so it is drawn on top of it.
			this.Elevation = 16;

			// Removed first because a view can have only one parent at a time.
			targetParent.RemoveView(target);
			container.AddView(target);
			container.AddView(this);
			targetParent.AddView(container, targetIndex);
			targetParent.Invalidate();
		}
	}

	public BadgeAlignment Alignment {
		get { return _Alignment; }
		set {
			_Alignment = value;
			ApplyLayout();
		}
	}

	public Color BackgroundColor {
		get { return _backgroundColor; }
		set {
			if (_backgroundColor == value) {
				return;
			}
			_backgroundColor = value;
			ApplyBackground();
		}
	}

	public override void
	SetBackgroundColor(Color color) {
		BackgroundColor = color;
	}

	public override
	float TextSize {
		get {
			return base.TextSize;
			
		}
		set {
			base.TextSize = value;

			// Minimum width and height follow the text size: 13 gives DroidUtils.Dps(17), so short
			// text sits in a round badge.
			int circleSize = DroidUtils.Dps((int)value + 4);

			SetMinHeight(circleSize);
			SetMinWidth(circleSize);
		}
	}

	void ApplyBackground() {
		var rctCorners = DroidUtils.Dps(10);

		// Eight radii, an x and a y for each corner, all equal; with no inner rectangle the shape
		// is filled.
		using( var shp = new RoundRectShape( new float[] { rctCorners, rctCorners, rctCorners, rctCorners, rctCorners, rctCorners, rctCorners, rctCorners}, null, null) )
		using( var shpDrawable = new ShapeDrawable(shp) ) {
			shpDrawable.Paint.Color = _backgroundColor;
			this.Background = shpDrawable;
		}
	}

	void ApplyLayout() {
		using( var lp = new FrameLayout.LayoutParams(
			ViewGroup.LayoutParams.WrapContent,
			ViewGroup.LayoutParams.WrapContent)
		) {
			// The gap goes on the side the badge is aligned to, and the vertical margin stays 0,
			// so the badge touches the top or bottom edge.
			var gap = DroidUtils.Dps(12);
			var topGap = 0;

			switch( Alignment ) {
			case BadgeAlignment.TopLeft:
				lp.Gravity = GravityFlags.Top | GravityFlags.Left;
				lp.SetMargins(gap, topGap, 0, 0);
				break;

			case BadgeAlignment.TopRight:
				lp.Gravity = GravityFlags.Top | GravityFlags.Right;
				lp.SetMargins(0, topGap, gap, 0);
				break;

			case BadgeAlignment.BottomLeft:
				lp.Gravity = GravityFlags.Bottom | GravityFlags.Left;
				lp.SetMargins(gap, 0, 0, topGap);
				break;

			case BadgeAlignment.BottomRight:
				lp.Gravity = GravityFlags.Bottom | GravityFlags.Right;
				lp.SetMargins(0, 0, gap, topGap);
				break;

			case BadgeAlignment.Center:
				lp.Gravity = GravityFlags.Center;
				lp.SetMargins(0, 0, 0, 0);
				break;
			}

			LayoutParameters = lp;
		}
	}

	public enum
	BadgeAlignment {
		TopLeft, TopRight, BottomLeft, BottomRight, Center
	}
}
