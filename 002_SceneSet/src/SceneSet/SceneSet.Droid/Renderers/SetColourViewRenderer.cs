/*
 * Renders a SetColourView as a diagonal three-colour gradient with three draggable-looking
 * circular markers, one per colour, that can be tapped to select a colour position. Each marker
 * holds a resting position and a centre position and slides between them one step per timer tick.
 * A tap ends in OnTouchEvent, which marks one marker selected and sets the animating flag. OnDraw
 * then starts a thread-pool timer whose callback, back on the main thread, advances all markers
 * and redraws. When no marker moves, OnDraw stops the timer and reports completion to the element
 * unless the move came from a reset to default positions.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.ComponentModel;
using System.Drawing;
using SceneSet.Events;
using SceneSet;

[assembly: ExportRenderer(typeof(SceneSet.SetColourView), typeof(SceneSet.Droid.SetColourViewRenderer))]
namespace SceneSet.Droid
{
	/// <summary>
	/// Holder passed as the timer's state object; the renderer keeps the running timer here so
	/// OnDraw and Dispose can find and stop it.
	/// </summary>
	internal class SetColourTimerState
	{
		public System.Threading.Timer animationControlTimer;
	}

	/// <summary>
	/// Position and touch state for one colour marker; the static colours, radius and default flag
	/// are shared by every marker of every renderer.
	/// </summary>
	internal class ColorPositionMarker
	{
		/// <summary>
		/// Resting position used while the marker is not selected.
		/// </summary>
		public float unSelectedPosX;
		public float unSelectedPosY;
		/// <summary>
		/// Position the marker moves to when selected; the renderer sets this to the view centre.
		/// </summary>
		public float selectedPosX;
		public float selectedPosY;
		/// <summary>
		/// Where the marker is drawn now, stepped toward whichever of the two positions applies.
		/// </summary>
		public float currPosX;
		public float currPosY;
		/// <summary>
		/// Set by the hit test on touch down and cleared on touch up or cancel.
		/// </summary>
		public bool colourPosTouched;
		public bool colourPosSelected;

		public static Android.Graphics.Color colourPosOutline = Android.Graphics.Color.Argb(255, 0, 0, 0);
		public static Android.Graphics.Color colourPosLolite =  Android.Graphics.Color.Argb(100, 255, 255, 255);
		public static Android.Graphics.Color colourPosHilite =  Android.Graphics.Color.Argb(200, 255, 255, 255);
		public static int ColorPosRadius = 52;
		/// <summary>
		/// True after a reset to default positions and false after a marker is hit; while true, the
		/// end of an animation does not call ColourPositionReady.
		/// </summary>
		public static bool ColourPosDefault = false;

		public ColorPositionMarker ()
		{
		}

		/// <summary>
		/// Stores both positions and snaps the current position straight to the one matching the
		/// selected flag, with no animation.
		/// </summary>
		public void SetMarkerPositions (float unselX, float unselY, float selX, float selY)
		{
			unSelectedPosX = unselX;
			unSelectedPosY = unselY;
			selectedPosX = selX;
			selectedPosY = selY;

			if (colourPosSelected) {
				currPosX = selectedPosX;
				currPosY = selectedPosY;
			} else {
				currPosX = unSelectedPosX;
				currPosY = unSelectedPosY;
			}
		}

		/// <summary>
		/// Moves the current position one step toward the target, each step being the full distance
		/// between the two positions divided by animationSteps. With the default 100 steps and x
		/// positions 104 and 540, x moves 4.36 per call. An axis that overshoots is clamped back
		/// onto the target. The method returns false only when both axes needed clamping on this
		/// call, so it keeps returning true through the step that lands exactly on the target.
		/// </summary>
		public bool UpdateMarkerPositions ()
		{
			bool moved = false;

			if (colourPosSelected) {
				if (unSelectedPosX > selectedPosX) {
					currPosX -= (unSelectedPosX - selectedPosX) / SetColourViewRenderer.animationSteps;

					if (currPosX < selectedPosX) {
						currPosX = selectedPosX;
					} else {
						moved = true;
					}
				} else {
					currPosX += (selectedPosX - unSelectedPosX) / SetColourViewRenderer.animationSteps;

					if (currPosX > selectedPosX) {
						currPosX = selectedPosX;
					} else {
						moved = true;
					}
				}
				if (unSelectedPosY > selectedPosY) {
					currPosY -= (unSelectedPosY - selectedPosY) / SetColourViewRenderer.animationSteps;

					if (currPosY < selectedPosY) {
						currPosY = selectedPosY;
					} else {
						moved = true;
					}
				} else {
					currPosY += (selectedPosY - unSelectedPosY) / SetColourViewRenderer.animationSteps;

					if (currPosY > selectedPosY) {
						currPosY = selectedPosY;
					} else {
						moved = true;
					}
				}
			} else {
				// Mirror of the selected branch with the two positions swapped, moving the marker
				// back to its resting place.
				if (selectedPosX > unSelectedPosX) {
					currPosX -= (selectedPosX - unSelectedPosX) / SetColourViewRenderer.animationSteps;

					if (currPosX < unSelectedPosX) {
						currPosX = unSelectedPosX;
					} else {
						moved = true;
					}
				} else {
					currPosX += (unSelectedPosX - selectedPosX) / SetColourViewRenderer.animationSteps;

					if (currPosX > unSelectedPosX) {
						currPosX = unSelectedPosX;
					} else {
						moved = true;
					}
				}
				if (selectedPosY > unSelectedPosY) {
					currPosY -= (selectedPosY - unSelectedPosY) / SetColourViewRenderer.animationSteps;

					if (currPosY < unSelectedPosY) {
						currPosY = unSelectedPosY;
					} else {
						moved = true;
					}
				} else {
					currPosY += (unSelectedPosY - selectedPosY) / SetColourViewRenderer.animationSteps;

					if (currPosY > unSelectedPosY) {
						currPosY = unSelectedPosY;
					} else {
						moved = true;
					}
				}
			}
			return moved;
		}
	}

	/// <summary>
	/// Renderer for SetColourView; touch handling uses setColourView, which is only assigned in
	/// OnDraw, so a draw has to happen before taps are processed.
	/// </summary>
	public class SetColourViewRenderer : ViewRenderer
	{
		Paint paint = new Paint();
		LinearGradient gradient;
		SetColourView setColourView;
		ColorPositionMarker startColMarker = new ColorPositionMarker ();
		ColorPositionMarker midColMarker = new ColorPositionMarker ();
		ColorPositionMarker endColMarker = new ColorPositionMarker ();
		float xTouch;
		float yTouch;
		/// <summary>
		/// Id of the pointer that started the current gesture, or InvalidPointerId when no gesture
		/// is in progress.
		/// </summary>
		int activePointerId = InvalidPointerId;
		const int InvalidPointerId = -1;

		/// <summary>
		/// Timer period in milliseconds between animation frames.
		/// </summary>
		public static int animationInterval = 5;
		SetColourTimerState timerState;
		System.Threading.TimerCallback timerDelegate;

		/// <summary>
		/// Static and recomputed in each constructor as 500 / animationInterval, which is 100 for
		/// the default 5 ms; that gives about half a second per full move.
		/// </summary>
		public static int animationSteps;
		/// <summary>
		/// Set when markers must move; OnDraw uses it to decide whether the timer should run.
		/// </summary>
		bool animating;
		bool markersVisible;

		public SetColourViewRenderer (Context context) : base(context)
		{
			SetWillNotDraw(false);
			timerState = new SetColourTimerState();
			timerDelegate = OnAnimationFrame;
			animationSteps = 500 / animationInterval;
			// The mid marker starts selected, so the first SetMarkerPositions places it at the
			// centre and the other two at their corners.
			midColMarker.colourPosSelected = true;
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if ((e.PropertyName == SetColourView.StartColourProperty.PropertyName) ||
				(e.PropertyName == SetColourView.MidColourProperty.PropertyName) ||
				(e.PropertyName == SetColourView.EndColourProperty.PropertyName)) {
				Invalidate();
			} else if (e.PropertyName == SetColourView.DefaultPositionProperty.PropertyName) {
				ColorPositionMarker.ColourPosDefault = true;
				startColMarker.colourPosSelected = false;
				midColMarker.colourPosSelected = true;
				endColMarker.colourPosSelected = false;
				startColMarker.UpdateMarkerPositions ();
				midColMarker.UpdateMarkerPositions ();
				endColMarker.UpdateMarkerPositions ();
				animating = true;
				startColMarker.colourPosTouched = false;
				midColMarker.colourPosTouched = false;
				endColMarker.colourPosTouched = false;
				Invalidate();
			} else if (e.PropertyName == SetColourView.MarkersVisibleProperty.PropertyName) {
				markersVisible = ((SetColourView)sender).MarkersVisible;
				Invalidate ();
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread at each timer tick; all marker and view changes are posted
		/// to the main thread.
		/// </summary>
		void OnAnimationFrame (Object state)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
				// animating stays true while any of the three markers moved this frame; the
				// Invalidate below makes OnDraw stop the timer once it turns false.
				animating = false;

				if (startColMarker.UpdateMarkerPositions ())
					animating = true;
				if (midColMarker.UpdateMarkerPositions ())
					animating = true;
				if (endColMarker.UpdateMarkerPositions ())
					animating = true;

				Invalidate ();
			});
		}

		protected override void Dispose (bool disposing)
		{
			// Stops the timer so no further frame callbacks reach a disposed view.
			if (disposing && timerState.animationControlTimer != null) {
				timerState.animationControlTimer.Dispose ();
				timerState.animationControlTimer = null;
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Recomputes marker positions for the new size: mid at top-left, start at top-right and
		/// end at bottom-left, each about two and three radii in from the edges, all sharing the
		/// centre as their selected spot. For example, a 1080 by 1920 phone view puts start at
		/// 976,156, mid at 104,156, end at 104,1764 and the centre at 540,960.
		/// </summary>
		protected override void OnSizeChanged (int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged (w, h, oldw, oldh);

			float cx;
			float cy;

			if (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone) {
				// w and h are ints, so the halves use integer division before widening to float.
				cx = w / 2;
				cy = h / 2;

				startColMarker.SetMarkerPositions (w - ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 3, cx, cy);
				midColMarker.SetMarkerPositions (ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 3, cx, cy);
				endColMarker.SetMarkerPositions (ColorPositionMarker.ColorPosRadius * 2, h - ColorPositionMarker.ColorPosRadius * 3, cx, cy);
			} else {
				// On tablets the layout uses the root view's size rather than this view's size.
				int tablet_w = RootView.Width;
				int tablet_h = RootView.Height - 80; //approximately accounts for the height of the top and bottom menus

				cx = tablet_w / 2;
				cy = tablet_h / 2;

				startColMarker.SetMarkerPositions (tablet_w - ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 3, cx, cy);
				midColMarker.SetMarkerPositions (ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 3, cx, cy);
				endColMarker.SetMarkerPositions (ColorPositionMarker.ColorPosRadius * 2, tablet_h - ColorPositionMarker.ColorPosRadius * 3, cx, cy);
			}
		}

		protected override void OnDraw(Canvas canvas)
		{
			// The element is read again on every draw, and touch handling relies on this field.
			setColourView = (SetColourView)Element;

			base.OnDraw(canvas);

			//Determine the start and end points of the gradient which give the illusion of being on an angle
			gradient = new LinearGradient (canvas.Width, 0, 0, canvas.Height, new int[] { (int)setColourView.StartColour.ToAndroid (), (int)setColourView.MidColour.ToAndroid (), (int)setColourView.EndColour.ToAndroid () }, new float[] { 0, 0.5f, 1 }, Shader.TileMode.Clamp);

			paint.SetShader (gradient);
			paint.SetStyle (Paint.Style.Fill);
			canvas.DrawPaint (paint);

			if (markersVisible) {
				// The shader must be removed or every marker circle would be painted with the
				// gradient.
				paint.SetShader (null);

				paint.AntiAlias = true;
				paint.SetStyle (Paint.Style.Stroke);
				paint.StrokeWidth = 4;
				paint.Color = ColorPositionMarker.colourPosOutline;
				// Each marker gets three circles. An outline of radius 70 with width 4 covers 68
				// to 72, a ring of radius 60 with width 16 covers 52 to 68, and the radius-52
				// colour fill is drawn last, so the three circles abut without overlapping.
				canvas.DrawCircle (startColMarker.currPosX, startColMarker.currPosY, ColorPositionMarker.ColorPosRadius + 18, paint);

				paint.StrokeWidth = 16;
				// The ring is highlighted only while this marker is being touched and the
				// element's current position matches it.
				if (startColMarker.colourPosTouched && setColourView.currColourPosition == SetColourView.ColourPosition.StartPos) {
					paint.Color = ColorPositionMarker.colourPosHilite;
				} else {
					paint.Color = ColorPositionMarker.colourPosLolite;
				}
				canvas.DrawCircle (startColMarker.currPosX, startColMarker.currPosY, ColorPositionMarker.ColorPosRadius + 8, paint);

				paint.StrokeWidth = 4;
				paint.Color = ColorPositionMarker.colourPosOutline;
				canvas.DrawCircle (midColMarker.currPosX, midColMarker.currPosY, ColorPositionMarker.ColorPosRadius + 18, paint);

				paint.StrokeWidth = 16;
				if (midColMarker.colourPosTouched && setColourView.currColourPosition == SetColourView.ColourPosition.MidPos) {
					paint.Color = ColorPositionMarker.colourPosHilite;
				} else {
					paint.Color = ColorPositionMarker.colourPosLolite;
				}
				canvas.DrawCircle (midColMarker.currPosX, midColMarker.currPosY, ColorPositionMarker.ColorPosRadius + 8, paint);

				paint.StrokeWidth = 4;
				paint.Color = ColorPositionMarker.colourPosOutline;
				canvas.DrawCircle (endColMarker.currPosX, endColMarker.currPosY, ColorPositionMarker.ColorPosRadius + 18, paint);

				paint.StrokeWidth = 16;
				if (endColMarker.colourPosTouched && setColourView.currColourPosition == SetColourView.ColourPosition.EndPos) {
					paint.Color = ColorPositionMarker.colourPosHilite;
				} else {
					paint.Color = ColorPositionMarker.colourPosLolite;
				}
				canvas.DrawCircle (endColMarker.currPosX, endColMarker.currPosY, ColorPositionMarker.ColorPosRadius + 8, paint);

				paint.SetStyle (Paint.Style.Fill);

				paint.Color = setColourView.StartColour.ToAndroid ();
				canvas.DrawCircle (startColMarker.currPosX, startColMarker.currPosY, ColorPositionMarker.ColorPosRadius, paint);

				paint.Color = setColourView.MidColour.ToAndroid ();
				canvas.DrawCircle (midColMarker.currPosX, midColMarker.currPosY, ColorPositionMarker.ColorPosRadius, paint);

				paint.Color = setColourView.EndColour.ToAndroid ();
				canvas.DrawCircle (endColMarker.currPosX, endColMarker.currPosY, ColorPositionMarker.ColorPosRadius, paint);
			}

			// Starts the repeating timer on the first draw after animating becomes true; the null
			// check keeps repeated draws from creating a second timer.
			if (animating) {
				if (timerState.animationControlTimer == null) {
					timerState.animationControlTimer = new System.Threading.Timer (timerDelegate, timerState, animationInterval, animationInterval);
				}
			} else if (timerState.animationControlTimer != null) {
				timerState.animationControlTimer.Dispose ();
				timerState.animationControlTimer = null;
				Invalidate ();
				if (!ColorPositionMarker.ColourPosDefault) {
					setColourView.ColourPositionReady();
				}
			}
		}

		/// <summary>
		/// Handles the gesture itself: touch down hit-tests the markers and touch up or cancel
		/// commits the selection. Every event is consumed by returning true, including ones this
		/// view ignores.
		/// </summary>
		public override bool OnTouchEvent (MotionEvent e)
		{
			switch (e.Action & MotionEventActions.Mask) {
				case MotionEventActions.Down:
					// Only a first touch with no gesture already active and markers showing is
					// considered.
					if (markersVisible && (activePointerId == InvalidPointerId)) {
						xTouch = e.GetX ();
						yTouch = e.GetY ();

						activePointerId = e.GetPointerId (0);
						int activePointerIndex = e.FindPointerIndex (activePointerId);

						// A hit clears the default flag so that the end of the coming animation
						// calls ColourPositionReady.
						if ((activePointerIndex != -1) && ColorPosHitTest(xTouch, yTouch)) {
							ColorPositionMarker.ColourPosDefault = false;
							Invalidate();
						}
					}
					break;

				case MotionEventActions.Cancel:
				case MotionEventActions.Up:
					activePointerId = InvalidPointerId;

					// Selection changes only if a marker was hit on touch down; other touches just
					// end the gesture.
					if (setColourView != null) {
						if (startColMarker.colourPosTouched || midColMarker.colourPosTouched || endColMarker.colourPosTouched) {
							// Exactly one marker ends up selected, with start taking priority over
							// mid and mid over end. The chosen one heads to the centre and the
							// others head back to their resting positions.
							startColMarker.colourPosSelected = false;
							midColMarker.colourPosSelected = false;
							endColMarker.colourPosSelected = false;

							if (startColMarker.colourPosTouched) {
								startColMarker.colourPosSelected = true;
							} else if (midColMarker.colourPosTouched) {
								midColMarker.colourPosSelected = true;
							} else if (endColMarker.colourPosTouched) {
								endColMarker.colourPosSelected = true;
							}
							// Takes the first step immediately and sets animating so the next draw
							// starts the timer.
							startColMarker.UpdateMarkerPositions ();
							midColMarker.UpdateMarkerPositions ();
							endColMarker.UpdateMarkerPositions ();
							animating = true;
							setColourView.ColourPositionTap ();
							Invalidate ();
						}
					}
					startColMarker.colourPosTouched = false;
					midColMarker.colourPosTouched = false;
					endColMarker.colourPosTouched = false;
					break;

				case MotionEventActions.PointerDown:
					break;

				case MotionEventActions.Outside:
					break;

				case MotionEventActions.PointerUp:
					break;
			}
			return true;
		}

		/// <summary>
		/// Tests the touch point against the square enclosing each marker's fill circle, 104 by 104
		/// px around the current centre. Markers are checked in the order start, mid, end and the
		/// first hit wins. A hit records the position on the element and flags that marker as
		/// touched.
		/// </summary>
		bool ColorPosHitTest(float x, float y)
		{
			if (new RectangleF (startColMarker.currPosX - ColorPositionMarker.ColorPosRadius, startColMarker.currPosY - ColorPositionMarker.ColorPosRadius, ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 2).Contains (x, y)) {
				setColourView.currColourPosition = SetColourView.ColourPosition.StartPos;
				startColMarker.colourPosTouched = true;
				return true;
			} else if (new RectangleF (midColMarker.currPosX - ColorPositionMarker.ColorPosRadius, midColMarker.currPosY - ColorPositionMarker.ColorPosRadius, ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 2).Contains (x, y)) {
				setColourView.currColourPosition = SetColourView.ColourPosition.MidPos;
				midColMarker.colourPosTouched = true;
				return true;
			} else if (new RectangleF (endColMarker.currPosX - ColorPositionMarker.ColorPosRadius, endColMarker.currPosY - ColorPositionMarker.ColorPosRadius, ColorPositionMarker.ColorPosRadius * 2, ColorPositionMarker.ColorPosRadius * 2).Contains (x, y)) {
				setColourView.currColourPosition = SetColourView.ColourPosition.EndPos;
				endColMarker.colourPosTouched = true;
				return true;
			} else {
				return false;
			}
		}
	}
}
