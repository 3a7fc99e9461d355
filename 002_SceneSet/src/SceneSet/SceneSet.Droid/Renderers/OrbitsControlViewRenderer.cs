/*
 * Draws and drives a circular multi-slider on Android: concentric 270-degree arcs, each with a
 * draggable blob, that set hue, saturation, level or colour temperature, with the result shown in
 * a centre swatch. OrbitsControlViewRenderer builds the Orbit list from the Forms view's control
 * type, outermost first with level always innermost, sizes the orbits from the view's width and
 * height, and paints them in list order so the hue drawn first colours the saturation arc. A touch
 * picks the orbit whose radius is nearest, which widens while its neighbours move outward or
 * inward. Each move turns the touch angle into that orbit's value and sends red, green, blue,
 * mireds and level back to the view. Radius, width and blob changes are animated by a timer that
 * steps every orbit's current sizes toward its target sizes on the main thread and stops once all
 * have settled, while sizing figures and gradients live in static fields shared by all orbits.
 */
using System;
using System.Linq;
using System.Threading;
using SceneSet;
using SceneSet.PlatformHelpers;
using Android.Graphics;
using System.Drawing;
using Xamarin.Forms.Platform.Android;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

[assembly: Xamarin.Forms.ExportRenderer(typeof(SceneSet.OrbitsControlView), typeof(SceneSet.Droid.OrbitsControlViewRenderer))]
namespace SceneSet.Droid
{
	/// <summary>
	/// One arc slider: holds its angle, the integer value that angle maps to within lowerLimit to
	/// lowerLimit + orbitRange, and a current and a target ("morphed") radius, stroke width and
	/// blob radius that UpdateMorph moves between.
	/// </summary>
	public class Orbit
	{
		/// <summary>
		/// Picks which gradient the Center setter builds and which branch Draw paints and returns.
		/// </summary>
		public OrbitsControlView.OrbitType orbitType;

		/// <summary>
		/// Resting radius set by SizeOrbits; RaiseOrbit and LowerOrbit target this plus or minus
		/// orbitRadiusAdjustment.
		/// </summary>
		public float baseOrbitRadius;
		/// <summary>
		/// The static sizing fields are shared by every orbit and set in SizeOrbits from the view's
		/// size; baseOrbitWidth is the stroke of an unselected arc, and a selected arc targets it
		/// plus orbitWidthAdjustment.
		/// </summary>
		public static float orbitRadiusAdjustment;
		public static float baseOrbitWidth = 2f;

		/// <summary>
		/// Blob radius at rest; raising, lowering or minimising shrinks the blob to this minus
		/// blobRadiusAdjustment.
		/// </summary>
		public static float baseBlobRadius;
		public static float blobRadiusAdjustment;
		public static float orbitWidthAdjustment;

		/// <summary>
		/// The curr fields are what Draw uses and the morphed fields are the targets; UpdateMorph
		/// steps the radius by 1 and the width and blob by 0.5 each frame, while setToMorphedValues
		/// jumps straight to the targets.
		/// </summary>
		public float currOrbitRadius;
		public float morphedOrbitRadius;

		public float currOrbitWidth;
		public float morphedOrbitWidth;

		public float currBlobRadius;
		public float morphedBlobRadius;

		/// <summary>
		/// Blob angle in canvas degrees, clockwise from the positive x axis with y growing
		/// downward; the arc runs from 135 through 270 (the top) round to 45.
		/// </summary>
		public double touchDegrees = 270;

		/// <summary>
		/// orbitRange and lowerLimit map the arc's 0 to 270 adjusted degrees onto lowerLimit to
		/// lowerLimit + orbitRange; upperLimit is read by the renderer for the CT range and mireds,
		/// not by this class.
		/// </summary>
		public int orbitRange = 100;
		public int currentOrbitValue = 100;
		public int upperLimit = 100;

		/// <summary>
		/// Set by the morph starters and cleared by UpdateMorph once the radius passes its target;
		/// the animation frame keeps running while it is set.
		/// </summary>
		private bool morphing = false;
		public bool Morphing
		{
			get { return morphing; }
		}

		/// <summary>
		/// Direction in which UpdateMorph moves currOrbitRadius: up by 1 when true, down by 1 when
		/// false.
		/// </summary>
		public bool expanding = false;
		private bool selected = false;

		/// <summary>
		/// Setting this changes only the target width, so the width change is animated or applied
		/// by setToMorphedValues; it also gates UpdatePos, which ignores touches on an unselected
		/// orbit.
		/// </summary>
		public bool Selected
		{
			get { return selected; }
			set
			{ 
				selected = value;

				if (selected)
				{
					morphedOrbitWidth = Orbit.baseOrbitWidth + orbitWidthAdjustment;
				}
				else
				{
					morphedOrbitWidth = Orbit.baseOrbitWidth;
				}
			}
		}

		/// <summary>
		/// Blob centre in view pixels, recomputed by each Draw from touchDegrees and the current
		/// radius, so HitTest and DistanceTest measure against the last frame drawn.
		/// </summary>
		public System.Drawing.PointF blobPoint;
		private Android.Graphics.Color blobColour = Android.Graphics.Color.Rgb(255, 255, 255);

		/// <summary>
		/// touchRadians and touchDegrees are the raw touch angle; adjustedDegrees is the distance
		/// along the arc from its start, 0 to 270.
		/// </summary>
		public double touchRadians;
		public double adjustedDegrees;
		/// <summary>
		/// Snapping to the default needs ignoreSnap false and usingSnap true together; only the
		/// level orbit sets usingSnap, and SetLevelType clears ignoreSnap only for the proportional
		/// type.
		/// </summary>
		public bool ignoreSnap = true;
		/// <summary>
		/// Snap window in orbit value units either side of zero: 6 on tablets and 15 otherwise, set
		/// in the constructor.
		/// </summary>
		private int SNAP_TOLERANCE;
		private int SNAP_TOLERANCE_NEG;

		/// <summary>
		/// While true, a value inside the snap window is pulled to the default; leaving the window
		/// clears it, and it is set again only when the value lands exactly on zero, so a drag must
		/// come back to zero before it snaps again.
		/// </summary>
		private bool HaveSnappedToZero = true; //start as if opening to prevent snapping on first set

		/// <summary>
		/// A disabled orbit fails HitTest, is skipped by the renderer's OrbitHitTest and gets no
		/// blob drawn, though Draw still paints its arc and end caps.
		/// </summary>
		public bool OrbitDisabled = false;

		/// <summary>
		/// Tests a square of side three times baseBlobRadius centred on the blob, reaching half a
		/// blob radius past its edge; e.g. with baseBlobRadius 30 the square is 90 pixels wide.
		/// </summary>
		public bool HitTest(double x, double y)
		{
			if (OrbitDisabled){return false;}

			float blobDiameter = (baseBlobRadius  + baseBlobRadius / 2) * 2;
			RectangleF rect = new RectangleF((blobPoint.X - blobDiameter / 2), (blobPoint.Y - blobDiameter / 2), blobDiameter, blobDiameter);
			if (rect.Contains((float)x, (float)y))
			{
				return true;
			}

			return false;
		}
		//test against centrepoint to identify closest
		public double DistanceTest(double x, double y)
		{
			// Straight-line distance from the blob centre; e.g. a blob at (100, 100) and a point
			// at (103, 104) give 5.
			double xDiff = blobPoint.X - x;
			double yDiff = blobPoint.Y - y;

			xDiff = xDiff < 0 ? xDiff * -1 : xDiff;
			yDiff = yDiff < 0 ? yDiff * -1 : yDiff;

			return Math.Sqrt(xDiff * xDiff + yDiff * yDiff);
		}

		/// <summary>
		/// Targets a larger radius and a smaller blob and starts a morph; the renderer uses it for
		/// orbits outside the selected one, and nothing moves until the animation timer calls
		/// UpdateMorph.
		/// </summary>
		public void RaiseOrbit()
		{
			morphedOrbitRadius = baseOrbitRadius + Orbit.orbitRadiusAdjustment;
			morphedBlobRadius = baseBlobRadius - Orbit.blobRadiusAdjustment;

			expanding = true;
			morphing = true;
		}

		/// <summary>
		/// Like RaiseOrbit but toward a smaller radius, for orbits inside the selected one; the
		/// blob shrinks the same way.
		/// </summary>
		public void LowerOrbit()
		{
			morphedOrbitRadius = baseOrbitRadius - Orbit.orbitRadiusAdjustment;
			morphedBlobRadius = baseBlobRadius - Orbit.blobRadiusAdjustment;

			expanding = false;
			morphing = true;
		}

		/// <summary>
		/// Returns the targets to the resting radius and blob, with the direction taken from where
		/// the radius is now: e.g. current 240 toward base 255 expands, current 270 contracts.
		/// </summary>
		public void StandardOrbit()
		{
			morphedOrbitRadius = baseOrbitRadius;
			morphedBlobRadius = baseBlobRadius;

			if (currOrbitRadius < morphedOrbitRadius)
			{
				expanding = true;
			}
			else
			{
				expanding = false;
			}


			morphing = true;
		}

		/// <summary>
		/// Jumps the radius to 10 instead of animating it; UpdateMorph then steps it once more to 9
		/// before clearing morphing, while blob and width still animate toward their targets.
		/// </summary>
		public void Minimise()
		{
			currOrbitRadius = 10;
			morphedOrbitRadius = 10;
			morphedBlobRadius = baseBlobRadius - Orbit.blobRadiusAdjustment;

			expanding = false;
			morphing = true;
		}

		/// <summary>
		/// Applies the targets at once with no animation; SizeOrbits uses it so a resize does not
		/// animate.
		/// </summary>
		public void setToMorphedValues()
		{
			currOrbitRadius = morphedOrbitRadius;
			currOrbitWidth = morphedOrbitWidth;
			currBlobRadius = morphedBlobRadius;
		}

		/// <summary>
		/// Does nothing unless the orbit is selected, so the renderer has to set Selected
		/// (SelectOrbit does) before moving it.
		/// </summary>
		public void UpdatePos(double xTouch, double yTouch, double centerX, double centerY)
		{
			if (selected)
			{
				CalcOrbitPos(xTouch, yTouch, centerX, centerY);
			}
		}

		/// <summary>
		/// Turns the touch into an angle and clamps any angle inside the cut-out to an end: e.g.
		/// 100 degrees goes to 135 (the start) and 60 to 45 (the end); exactly 90 goes to the end.
		/// </summary>
		private void CalcOrbitPos(double xTouch, double yTouch, double centerX, double centerY)
		{
			touchRadians = OrbitsControlViewRenderer.TouchPosToRadians(xTouch, yTouch, centerX, centerY);
			touchDegrees = OrbitsControlViewRenderer.RadiansToDegrees(touchRadians);

			if (touchDegrees < OrbitsControlViewRenderer.orbitStartAngle && touchDegrees > OrbitsControlViewRenderer.orbitEndAngle)
			{
				if (touchDegrees > OrbitsControlViewRenderer.orbitCenterOfCutout)
				{
					touchDegrees = OrbitsControlViewRenderer.orbitStartAngle;
				}
				else
				{
					touchDegrees = OrbitsControlViewRenderer.orbitEndAngle;
				}
			}
				
			// The arc position has to be found, and perhaps snapped, before the value is read from
			// it.
			GetAdjustedDegrees();
			GetCurrOrbitVal();
		}

		/// <summary>
		/// Rounds the canvas angle to a whole degree and rotates it so the arc start is 0: 135
		/// gives 0, 270 gives 135, 0 gives 225 and 45 gives 270.
		/// </summary>
		public void GetAdjustedDegrees()
		{
			int intDegrees = Convert.ToInt32(touchDegrees);

			if (intDegrees <= 45)
			{
				adjustedDegrees = intDegrees + 225;
			}
			else
			{
				adjustedDegrees = intDegrees - 135;
			}

			// With snapping on, the value at the raw touch is computed first; if snapping is
			// engaged and that value is inside the window, both value and angle are replaced by
			// the default's position.
			if (!ignoreSnap)
			{
				if (usingSnap)
				{
					//the snap range is tested on the value at the touch
					GetCurrOrbitVal();

					if (HaveSnappedToZero)
					{
						if (IsInsideSnapRange())
						{
							currentOrbitValue = 0;
							// Parks the blob on defaultValue: for the proportional type
							// (lowerLimit -100, range 200, default 0) that is 100 steps of 270 /
							// 200 = 1.35 degrees, so adjustedDegrees 135 and touchDegrees 270, the
							// top of the circle.
							int defaultValueAdjusted = defaultValue - lowerLimit;
							touchDegrees = OrbitsControlViewRenderer.orbitStartAngle + defaultValueAdjusted * (OrbitsControlViewRenderer.orbitSweepAngle / orbitRange);
							adjustedDegrees = defaultValueAdjusted * (OrbitsControlViewRenderer.orbitSweepAngle / orbitRange);
						}
						else
						{
							// Leaving the window disengages snapping, so the blob then follows the
							// finger freely through the values near zero.
							HaveSnappedToZero = false;
						}
					}
					else
					{
						if (currentOrbitValue == 0)
						{
							// Re-engages snapping only when the value reads exactly zero.
							HaveSnappedToZero = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Inclusive at both ends: with the phone tolerance of 15, values -15 to 15 are inside and
		/// 16 is not.
		/// </summary>
		private bool IsInsideSnapRange()
		{
			if (currentOrbitValue >= SNAP_TOLERANCE_NEG)
			{
				if (currentOrbitValue <= SNAP_TOLERANCE)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Works out lowerLimit + round(orbitRange × adjustedDegrees / 270), with Convert.ToInt32
		/// rounding halves to even: e.g. DirectLevel (lower 0, range 254) at 135 degrees gives 127,
		/// and proportional (lower -100, range 200) at 54 degrees gives -100 + 40 = -60.
		/// </summary>
		public void GetCurrOrbitVal()
		{
			//get the ratio of this angle against orbitSweepAngle
			double valueRatio = adjustedDegrees / OrbitsControlViewRenderer.orbitSweepAngle;

			//find this ratio as a percentage
			double valPercent = valueRatio * 100.0d;

			//find this value percentage against the total range
			double rangeVal = orbitRange /100.0d;

			double valueInRange = rangeVal * valPercent;

			//remap total range from 0-100 onto the actual range
			currentOrbitValue = lowerLimit + Convert.ToInt32(valueInRange);

			// For that connection type, a result of zero or below is replaced by lowerLimit plus
			// one percent of orbitRange, rounded; e.g. on a 0 to 100 orbit a 0 becomes 1.
			if (Settings.Connection == Settings.ConnectionType.Wyze)
			{
				//for wyze, no white so 0 cannot be set
				if (currentOrbitValue <= 0)
				{
					currentOrbitValue = lowerLimit + Convert.ToInt32(orbitRange / 100.0d);
				}
			}
		}

		/// <summary>
		/// Value at the arc start; SetLevelType and SetCTLimits set it together with orbitRange.
		/// </summary>
		public int lowerLimit = 0;
		/// <summary>
		/// The value the snap parks the blob on; read only by the snap in GetAdjustedDegrees.
		/// </summary>
		public int defaultValue = 50;

		/// <summary>
		/// Write-only; Draw replaces blobColour from the current hue, saturation, level or CT
		/// colour on every frame.
		/// </summary>
		public Android.Graphics.Color BlobColour
		{
			set
			{
				blobColour = value;
			}
		}

		public bool usingSnap = false;
		/// <summary>
		/// Hue, level and CT gradients are static, built by the Center setter of the orbit of that
		/// type and used by any orbit drawing that type; the saturation gradient is built in Draw
		/// instead, as it depends on the hue.
		/// </summary>
		public static Android.Graphics.SweepGradient hueGradient;
		public static Android.Graphics.SweepGradient levelGradient;
		public static Android.Graphics.SweepGradient ctGradient;
		private Android.Graphics.PointF center;
		/// <summary>
		/// Setting the centre rebuilds this type's sweep gradient around it, so it has to be set
		/// before Draw and again whenever the centre moves, as SizeOrbits does.
		/// </summary>
		public Android.Graphics.PointF Center
		{
			get { return center; }
			set
			{
				center = value;

				if(orbitType == OrbitsControlView.OrbitType.hue)
				{
					// Six hues one eighth of the circle apart, with red repeated at 6/8 = 270
					// degrees, so the whole hue cycle spans the arc and the last eighth, under the
					// cut-out, stays red.
					float[] positions = new float[8] {
						(float)0.0,	// offset for first colour
						(float)(1.0 / 8.0),
						(float)(2.0 / 8.0),
						(float)(3.0 / 8.0),
						(float)(4.0 / 8.0),
						(float)(5.0 / 8.0),
						(float)(6.0 / 8.0),
						(float)(1.0)	// offset for last colour
					};

					int[] colours = new int[]
					{
						(int)Android.Graphics.Color.Red,
						(int)Android.Graphics.Color.Yellow,
						(int)Android.Graphics.Color.Green,
						(int)Android.Graphics.Color.Cyan,
						(int)Android.Graphics.Color.Blue,
						(int)Android.Graphics.Color.Magenta,
						(int)Android.Graphics.Color.Red,
						(int)Android.Graphics.Color.Red
					};

					Orbit.hueGradient = new SweepGradient(center.X, center.Y, colours, positions);

					// A SweepGradient starts at 0 degrees (3 o'clock); moving the centre to the
					// origin, rotating 135 degrees and moving back lines gradient position 0 up
					// with the arc start.
					Matrix gradientMatrix = new Matrix();
					Orbit.hueGradient.GetLocalMatrix(gradientMatrix);
					gradientMatrix.PostTranslate(center.X * -1, center.Y * -1);
					gradientMatrix.PostRotate(135);
					gradientMatrix.PostTranslate(center.X, center.Y);
					hueGradient.SetLocalMatrix(gradientMatrix);
				}
				else if(orbitType == OrbitsControlView.OrbitType.level)
				{
					// Black at the arc start to white at 0.75 of the circle, which is 270 degrees
					// on, the arc end.
					int[] colours = new int[]
					{
						(int)Android.Graphics.Color.Black,
						(int)Android.Graphics.Color.White,
						(int)Android.Graphics.Color.White
					};

					float[] positions = new float[3]
					{
						(float)0.0,	// offset for first colour
						(float)(0.75),
						(float)(1.0)	// offset for last colour
					};

					Orbit.levelGradient = new SweepGradient(center.X, center.Y, colours, positions);

					Matrix gradientMatrix = new Matrix();
					Orbit.levelGradient.GetLocalMatrix(gradientMatrix);
					gradientMatrix.PostTranslate(center.X * -1, center.Y * -1);
					gradientMatrix.PostRotate(135);
					gradientMatrix.PostTranslate(center.X, center.Y);
					levelGradient.SetLocalMatrix(gradientMatrix);
				}
				else if(orbitType == OrbitsControlView.OrbitType.CT)
				{
					// One stop per default temperature at steps of 1 / Count; with four entries
					// they sit at 0, 0.25, 0.5 and 0.75, so the last colour lands on the arc end.
					float[] positions = new float[OrbitsControlViewRenderer.defaultTemperatures.Count];
					int[] colours = new int[OrbitsControlViewRenderer.defaultTemperatures.Count];

					int i;
					float step = 1f / OrbitsControlViewRenderer.defaultTemperatures.Count;
					for (i = 0; i < OrbitsControlViewRenderer.defaultTemperatures.Count; i++)
					{
						positions[i] = step * i;
						colours[i] = (int)OrbitsControlViewRenderer.defaultTemperatures.ElementAt(i).color.ToAndroid();
					}

					ctGradient = new SweepGradient(center.X, center.Y, colours, positions);

					Matrix gradientMatrix = new Matrix();
					ctGradient.GetLocalMatrix(gradientMatrix);
					gradientMatrix.PostTranslate(center.X * -1, center.Y * -1);
					gradientMatrix.PostRotate(135);
					gradientMatrix.PostTranslate(center.X, center.Y);
					ctGradient.SetLocalMatrix(gradientMatrix);
				}

				//otherwise no need to intialise
			}
		}

		/// <summary>
		/// The value is taken as given rather than read from the angle until the next
		/// GetCurrOrbitVal, and limits start at 0 to 100 with default 50 until the renderer changes
		/// them.
		/// </summary>
		public Orbit(float startDegrees, int OrbitVal, Android.Graphics.Color blobColour, OrbitsControlView.OrbitType type)
		{
			if (Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Tablet)
			{
				SNAP_TOLERANCE = 6;
			}
			else
			{
				SNAP_TOLERANCE = 15;
			}
			SNAP_TOLERANCE_NEG = SNAP_TOLERANCE * -1;


			touchDegrees = startDegrees;
			currentOrbitValue = OrbitVal;
			this.blobColour = blobColour;
			orbitType = type;

			// Same rotation as GetAdjustedDegrees, without rounding to a whole degree.
			if (touchDegrees <= 45)
			{
				adjustedDegrees = touchDegrees + 225;
			}
			else
			{
				adjustedDegrees = touchDegrees - 135;
			}

			upperLimit = 100;
			lowerLimit = 0;
			defaultValue = 50;
			orbitRange = 100;

			//only the level orbit used snap in terms of default
			if (orbitType == OrbitsControlView.OrbitType.level)
			{
				usingSnap = true;
			}
			else
			{
				usingSnap = false;
			}
		}

		/// <summary>
		/// Paints end caps, arc and blob for this orbit's type, moves blobPoint to the current
		/// angle and radius, and returns the value the type controls: hue 0 to 360, or saturation
		/// or level 0 to 1; the hue orbit takes hue from its angle only while selected and
		/// otherwise hands back the hue passed in, and a CT orbit returns the level passed in.
		/// </summary>
		public float Draw(Canvas canvas, float hue, float saturation, float level, Android.Graphics.Color ctCol)
		{

			float returnVal;
			// Starting value for the return; the CT branch below leaves it as the level passed in.
			if (orbitType == OrbitsControlView.OrbitType.hue)
			{
				returnVal = hue;
			}
			else if (orbitType == OrbitsControlView.OrbitType.saturation)
			{
				returnVal = saturation;
			}
			else
			{
				returnVal = level;
			}

			// A new Paint per call keeps the shader and stroke set here out of the renderer's own
			// paint.
			Android.Graphics.Paint paint = new Android.Graphics.Paint();
			// Butt caps end the arc flat, so the rounded ends are drawn as filled circles of the
			// stroke's diameter at the start and end angles.
			paint.StrokeCap = Paint.Cap.Butt;
			paint.AntiAlias = true;

			paint.StrokeWidth = currOrbitWidth;
			RectF oval = new RectF();
			// Bounding square of the arc's circle; DrawArc takes canvas degrees clockwise from 3
			// o'clock, so start 135 with sweep 270 goes over the top to 45.
			oval.Set(center.X - currOrbitRadius, center.Y - currOrbitRadius, center.X + currOrbitRadius, center.Y + currOrbitRadius);

			System.Drawing.PointF point;

			if (orbitType == OrbitsControlView.OrbitType.hue)
			{
				//draw contours
				paint.Color = Android.Graphics.Color.Red;
				paint.SetStyle(Android.Graphics.Paint.Style.Fill);

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitStartAngle), currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitEndAngle), currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.SetStyle(Android.Graphics.Paint.Style.Stroke);

				//then draw path
				paint.SetShader(Orbit.hueGradient);
				canvas.DrawArc(oval, (float)OrbitsControlViewRenderer.orbitStartAngle,
					(float)OrbitsControlViewRenderer.orbitSweepAngle, false, paint);

				// e.g. touchDegrees 270 at radius 255 puts the blob 255 pixels straight above the
				// centre.
				blobPoint = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)OrbitsControlViewRenderer.DegreesToRadians(touchDegrees), currOrbitRadius, center.X, center.Y);

				float gradientStep = (float)OrbitsControlViewRenderer.gradientStep;

				if (selected)
				{
					// gradientStep is 360 / 270, so 135 degrees along the arc gives hue 180.
					hue = (float)(gradientStep * adjustedDegrees);
				}

				blobColour = new Android.Graphics.Color(Android.Graphics.Color.HSVToColor(new float[] { hue, (float)(1.0), (float)(1.0) }));
				paint.Color = blobColour;

				returnVal = hue;
			}
			else if (orbitType == OrbitsControlView.OrbitType.saturation)
			{
				// White at the arc start to the fully saturated current hue at 0.75 of the circle,
				// the arc end, rotated the same way as the static gradients.
				int[] colours = new int[]{
					(int)Android.Graphics.Color.White,
					Android.Graphics.Color.HSVToColor(new[] {hue, (float)(1.0), (float)(1.0)})
				};

				Android.Graphics.Color endColour = new Android.Graphics.Color(Android.Graphics.Color.HSVToColor(new float[] { hue, (float)(1.0), (float)(1.0) }));

				paint.Color = endColour;

				paint.SetStyle(Android.Graphics.Paint.Style.Fill);
				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitEndAngle),
					currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.Color = Android.Graphics.Color.White;

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitStartAngle),
					currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.SetStyle(Android.Graphics.Paint.Style.Stroke);

				float[] positions = new float[] { (float)0.0, (float)(0.75)};

				SweepGradient satGradient = new SweepGradient(center.X, center.Y, colours, positions);

				Matrix gradientMatrix = new Matrix();
				satGradient.GetLocalMatrix(gradientMatrix);
				gradientMatrix.PostTranslate(center.X * -1, center.Y * -1);
				gradientMatrix.PostRotate(135);
				gradientMatrix.PostTranslate(center.X, center.Y);
				satGradient.SetLocalMatrix(gradientMatrix);

				paint.SetShader(satGradient);
				canvas.DrawArc(oval, (float)OrbitsControlViewRenderer.orbitStartAngle,
					(float)OrbitsControlViewRenderer.orbitSweepAngle, false, paint);

				blobPoint = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)OrbitsControlViewRenderer.DegreesToRadians(touchDegrees), currOrbitRadius, center.X, center.Y);

				// Saturation comes from the value, not the angle; with the default 0 to 100 range,
				// a value of 75 gives 0.75.
				saturation = (float)currentOrbitValue / 100;

				blobColour = new Android.Graphics.Color(Android.Graphics.Color.HSVToColor(new float[] { hue, saturation, (float)(1.0) }));
				paint.Color = blobColour;
				returnVal = saturation;
			}
			else if (orbitType == OrbitsControlView.OrbitType.level)
			{
				paint.Color = Android.Graphics.Color.Black;

				paint.SetStyle(Android.Graphics.Paint.Style.Fill);

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitStartAngle),
					currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.Color = Android.Graphics.Color.White;

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitEndAngle),
					currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.SetStyle(Android.Graphics.Paint.Style.Stroke);

				paint.SetShader(Orbit.levelGradient);
				canvas.DrawArc(oval, (float)OrbitsControlViewRenderer.orbitStartAngle,
					(float)OrbitsControlViewRenderer.orbitSweepAngle, false, paint);

				blobPoint = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)OrbitsControlViewRenderer.DegreesToRadians(touchDegrees), currOrbitRadius, center.X, center.Y);

				// Level comes from the angle, not from currentOrbitValue, so it stays 0 to 1
				// whatever range SetLevelType chose: 270 degrees gives 1, 135 gives 0.5.
				level = (float)OrbitsControlViewRenderer.levelStep * (float)adjustedDegrees;

				blobColour = new Android.Graphics.Color(Android.Graphics.Color.HSVToColor(new float[] { 0, 0, level }));
				paint.Color = blobColour;
				returnVal = level;
			}
			else if (orbitType == OrbitsControlView.OrbitType.CT)
			{
				// The end caps take the first and last default temperature colours, matching the
				// ends of the CT gradient.
				paint.Color = OrbitsControlViewRenderer.defaultTemperatures.ElementAt(0).color.ToAndroid();

				paint.SetStyle(Android.Graphics.Paint.Style.Fill);

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitStartAngle),
					currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.Color = OrbitsControlViewRenderer.defaultTemperatures.ElementAt(OrbitsControlViewRenderer.defaultTemperatures.Count-1).color.ToAndroid();

				point = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)(OrbitsControlViewRenderer.degreeInRadians * OrbitsControlViewRenderer.orbitEndAngle),
					currOrbitRadius, center.X, center.Y);

				canvas.DrawCircle(point.X, point.Y, currOrbitWidth/2, paint);

				paint.SetStyle(Android.Graphics.Paint.Style.Stroke);

				paint.SetShader(Orbit.ctGradient);
				canvas.DrawArc(oval, (float)OrbitsControlViewRenderer.orbitStartAngle,
					(float)OrbitsControlViewRenderer.orbitSweepAngle, false, paint);

				blobPoint = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)OrbitsControlViewRenderer.DegreesToRadians(touchDegrees), currOrbitRadius, center.X, center.Y);

				// The blob shows the colour the renderer chose for the current mireds.
				blobColour = ctCol;
				paint.Color = blobColour;
			}

			// The blob uses the paint colour set in the branch above; clearing the shader stops
			// the arc's gradient from filling it.
			if (!OrbitDisabled)
			{
				paint.SetShader(null);
				paint.SetStyle(Android.Graphics.Paint.Style.Fill);

				canvas.DrawCircle(blobPoint.X, blobPoint.Y, currBlobRadius, paint);

				//white blobs needs white outline to be seen on black
				if (orbitType == OrbitsControlView.OrbitType.level)
				{
					paint.Color = Android.Graphics.Color.White;
					paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
					paint.StrokeWidth = 2;

					canvas.DrawCircle(blobPoint.X, blobPoint.Y, currBlobRadius, paint);
				}
			}

			return returnVal;
		}

		/// <summary>
		/// One animation step: the radius moves 1 pixel in the expanding direction and morphing
		/// clears only once it has passed the target, e.g. from 100 toward 103 it goes 101, 102,
		/// 103, 104 and then clears; width and blob radius step by 0.5 and settle only on exact
		/// equality, so their targets must differ from the current values by a multiple of 0.5.
		/// </summary>
		public void UpdateMorph()
		{
			if (expanding)
			{
				if (currOrbitRadius <= morphedOrbitRadius)
				{
					currOrbitRadius = currOrbitRadius + 1;
				}
				else
				{
					morphing = false;
				}
			}
			else
			{
				if (currOrbitRadius >= morphedOrbitRadius)
				{
					currOrbitRadius = currOrbitRadius - 1;
				}
				else
				{
					morphing = false;
				}
			}

			if (currOrbitWidth > morphedOrbitWidth)
			{
				currOrbitWidth = currOrbitWidth - 0.5f;
			}
			else if (currOrbitWidth < morphedOrbitWidth)
			{
				currOrbitWidth = currOrbitWidth + 0.5f;
			}

			if (currBlobRadius > morphedBlobRadius)
			{
				currBlobRadius = currBlobRadius - 0.5f;
			}
			else if (currBlobRadius < morphedBlobRadius)
			{
				currBlobRadius = currBlobRadius + 0.5f;
			}
		}
	}

	/// <summary>
	/// Holds the animation timer and is passed as the timer's state; a null timer means no
	/// animation is running.
	/// </summary>
	class OrbitTimerState
	{
		public Timer animationControlTimer;
	}

	/// <summary>
	/// A reference colour temperature: a mired value, a kelvin figure and the colour shown for it
	/// on the CT arc, blob and swatch.
	/// </summary>
	public class CTDefault
	{
		public int mireds;
		public int kelvin;
		public Xamarin.Forms.Color color;

		public CTDefault(int m, int k, Xamarin.Forms.Color c)
		{
			mireds = m;
			kelvin = k;
			color = c;
		}
	}

	/// <summary>
	/// Android renderer for OrbitsControlView: keeps the orbit list, the centre and sizes, the
	/// current hue, saturation and level (written by touch, by SetOrbitsToRGB and by Draw's return
	/// values) and the touch state of a single pointer.
	/// </summary>
	public class OrbitsControlViewRenderer : ViewRenderer
	{
		//orbits run clockwise from bottom left to bottom right, the cut-out is at the bottom
		public static double orbitStartAngle = 135;
		/// <summary>
		/// The cut-out is the 90 degrees from 45 to 135; touches there go to whichever end is on
		/// their side of orbitCenterOfCutout.
		/// </summary>
		public static double orbitEndAngle = 45;
		public static double orbitCenterOfCutout = 90;
		public static double orbitSweepAngle = 270;
		public static double degreeInRadians = Math.PI / 180;

		//hue and level (0-1) for each degree along an orbit
		public static double gradientStep = 360 / orbitSweepAngle;
		/// <summary>
		/// levelStep is 1 / 270 of full level per arc degree, and gradientStep above is 360 / 270,
		/// about 1.333 hue degrees per arc degree.
		/// </summary>
		public static double levelStep = 1 / orbitSweepAngle;

		//warm to cool over the CT slider's mired range, one colour for each quarter of the circle
		public static List<CTDefault> defaultTemperatures = new List<CTDefault>
		{
			new CTDefault(400, 2500, new Xamarin.Forms.Color(1, 170 / 255.0, 18 / 255.0)),
			new CTDefault(300, 3330, new Xamarin.Forms.Color(1, 209 / 255.0, 123 / 255.0)),
			new CTDefault(200, 5000, new Xamarin.Forms.Color(189 / 255.0, 228 / 255.0, 249 / 255.0)),
			new CTDefault(100, 10000, new Xamarin.Forms.Color(127 / 255.0, 210 / 255.0, 1.0))
		};

		/// <summary>
		/// Timer first delay and period in milliseconds for the morph animation.
		/// </summary>
		public static int animationInterval = 10;
		/// <summary>
		/// Marks that no pointer is being tracked.
		/// </summary>
		const int InvalidPointerId = -1;

		OrbitsControlView orbitsControlView;
		/// <summary>
		/// Orbits are kept outer first; the typed fields below point into the list and are null
		/// when the control type has no such orbit, except levelOrbit, which every type gets.
		/// </summary>
		List<Orbit> orbits = new List<Orbit>();
		Orbit levelOrbit;
		Orbit ctOrbit;
		Orbit hueOrbit;
		Orbit saturationOrbit;
		/// <summary>
		/// The orbit being dragged, or null; set on touch down and cleared by ReleaseOrbits and
		/// CreateOrbits.
		/// </summary>
		Orbit selectedOrbit;

		Paint paint = new Paint();
		OrbitTimerState timerState;
		TimerCallback timerDelegate;
		/// <summary>
		/// True while some orbit is still settling; recomputed on every animation frame.
		/// </summary>
		bool animating;

		int activePointerId = InvalidPointerId;
		float xTouch;
		float yTouch;
		float centerX;
		float centerY;
		/// <summary>
		/// Radial gap between neighbouring orbits; a touch counts for an orbit within half of it.
		/// </summary>
		float orbitSpacing;
		float swatchRadius;
		bool swatchTouched;

		/// <summary>
		/// Current colour in HSV terms: hue 0 to 360, saturation and level 0 to 1.
		/// </summary>
		float hue = 0;
		float saturation = 1;
		float level = 1;

		public OrbitsControlViewRenderer(Context context) : base(context)
		{
			// Makes Android call OnDraw for this view.
			SetWillNotDraw(false);
			timerState = new OrbitTimerState();
			// The delegate is created once, so every timer made by StartAnimation uses the same
			// callback.
			timerDelegate = OnAnimationFrame;
		}

		/// <summary>
		/// Angle of the touch about the centre, clockwise on screen since y grows downward, moved
		/// from (-π, π] into [0, 2π): a touch straight above the centre gives -π/2, stored as 3π/2,
		/// i.e. 270 degrees.
		/// </summary>
		public static double TouchPosToRadians(double xTouch, double yTouch, double centerX, double centerY)
		{
			double radians = Math.Atan2(yTouch - centerY, xTouch - centerX);

			if (radians < 0)
			{
				radians = radians + 2 * Math.PI;
			}

			return radians;
		}

		public static double RadiansToDegrees(double radians)
		{
			return radians / degreeInRadians;
		}

		public static double DegreesToRadians(double degrees)
		{
			return degrees * degreeInRadians;
		}

		/// <summary>
		/// Point at an angle on a circle; e.g. 0 radians at radius 100 gives (centerX + 100,
		/// centerY).
		/// </summary>
		public static System.Drawing.PointF ConstrainTouchPosToCircle(float radians, float radius, float centerX, float centerY)
		{
			return new System.Drawing.PointF(centerX + radius * (float)Math.Cos(radians), centerY + radius * (float)Math.Sin(radians));
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.View> e)
		{
			base.OnElementChanged(e);

			// Only a new element is handled; its orbits are created at the view's current size,
			// and OnSizeChanged lays them out again when the size changes.
			if (e.NewElement != null)
			{
				orbitsControlView = (OrbitsControlView)e.NewElement;
				CreateOrbits();
			}
		}

		protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			// Each handled property updates orbit state and then invalidates so that OnDraw
			// repaints.
			if (e.PropertyName == OrbitsControlView.OrbitControlTypeProperty.PropertyName)
			{
				CreateOrbits();
				Invalidate();
			}
			else if (e.PropertyName == OrbitsControlView.LevelTypeProperty.PropertyName)
			{
				SetLevelType();
				Invalidate();
			}
			else if (e.PropertyName == OrbitsControlView.SetOrbitsProperty.PropertyName)
			{
				// Only the RGB types have a hue orbit to set; for the others the change only
				// repaints.
				if (hueOrbit != null)
				{
					SetOrbitsToRGB();
				}
				Invalidate();
			}
			else if (e.PropertyName == OrbitsControlView.MinimisedProperty.PropertyName)
			{
				// Every orbit morphs to the minimised radius or back to its resting one, and the
				// timer animates the change.
				foreach (Orbit orbit in orbits)
				{
					if (orbitsControlView.Minimised)
					{
						orbit.Minimise();
					}
					else
					{
						orbit.StandardOrbit();
					}
				}
				StartAnimation();
				Invalidate();
			}
			else if ((e.PropertyName == OrbitsControlView.LevelOrbitDisabledProperty.PropertyName) ||
				(e.PropertyName == OrbitsControlView.CtOrbitDisabledProperty.PropertyName) ||
				(e.PropertyName == OrbitsControlView.RgbOrbitDisabledProperty.PropertyName) ||
				(e.PropertyName == OrbitsControlView.SaturationOrbitDisabledProperty.PropertyName))
			{
				SetOrbitsDisabled();
				Invalidate();
			}
			else if (e.PropertyName == OrbitsControlView.ShowBackgroundProperty.PropertyName)
			{
				Invalidate();
			}
		}

		/// <summary>
		/// Rebuilds the orbit list for the control type, outer first: CT gives ct then level, the
		/// RGB types hue, saturation then level, and any other type level alone; colour state and
		/// selection reset, then the new orbits get their limits, starting values, disabled flags
		/// and sizes.
		/// </summary>
		void CreateOrbits()
		{
			List<Orbit> newOrbits = new List<Orbit>();

			// levelOrbit is replaced below for every type, so only these need clearing.
			ctOrbit = null;
			hueOrbit = null;
			saturationOrbit = null;
			selectedOrbit = null;

			if (orbitsControlView.OrbitControlType == GroupPage.OrbitControlType.CT)
			{
				// Starts at the arc start; SetOrbitToRatio below moves it to the middle once its
				// limits are known.
				ctOrbit = new Orbit((float)orbitStartAngle, 0, Android.Graphics.Color.White, OrbitsControlView.OrbitType.CT);
				newOrbits.Add(ctOrbit);
			}
			else if ((orbitsControlView.OrbitControlType == GroupPage.OrbitControlType.RGB_APP) ||
				(orbitsControlView.OrbitControlType == GroupPage.OrbitControlType.RGB_LIGHT))
			{
				// Hue starts at the arc start (hue 0) and saturation at the arc end (value 100).
				hueOrbit = new Orbit((float)orbitStartAngle, 0, Android.Graphics.Color.Red, OrbitsControlView.OrbitType.hue);
				saturationOrbit = new Orbit((float)orbitEndAngle, 100, Android.Graphics.Color.Red, OrbitsControlView.OrbitType.saturation);
				newOrbits.Add(hueOrbit);
				newOrbits.Add(saturationOrbit);
			}

			//every type has a level orbit, innermost
			levelOrbit = new Orbit((float)orbitEndAngle, 100, Android.Graphics.Color.White, OrbitsControlView.OrbitType.level);
			newOrbits.Add(levelOrbit);

			orbits = newOrbits;
			hue = 0;
			saturation = 1;
			level = 1;

			// Limits come first because the value read from the middle of the arc depends on them:
			// e.g. mireds 153 to 500 give 153 + round(347 / 2) = 327.
			if (ctOrbit != null)
			{
				SetCTLimits();
				SetOrbitToRatio(ctOrbit, 0.5);
			}

			// A level type outside the handled cases leaves the level orbit at its constructor
			// values here.
			SetLevelType();

			if (orbitsControlView.OrbitControlType == GroupPage.OrbitControlType.RGB_APP)
			{
				SetOrbitsToRGB();
			}

			SetOrbitsDisabled();
			// Sizing also clears selection and sets every orbit at once to its resting or
			// minimised size.
			SizeOrbits(Width, Height);
		}

		/// <summary>
		/// Gives the level orbit the value range and snap behaviour of the view's level type and
		/// puts its blob at that type's starting point.
		/// </summary>
		void SetLevelType()
		{
			switch (orbitsControlView.LevelType)
			{
				case OrbitsControlView.LvlControlType.Proportional:
					//-100 to 100, snapping to 0 in the middle
					levelOrbit.lowerLimit = -100;
					levelOrbit.upperLimit = 100;
					levelOrbit.orbitRange = 200;
					levelOrbit.defaultValue = 0;
					levelOrbit.ignoreSnap = false;
					// Middle of the arc; with snapping on this lands on value 0 with touchDegrees
					// 270.
					SetOrbitToRatio(levelOrbit, 0.5);
					break;
				case OrbitsControlView.LvlControlType.DirectLevel:
				case OrbitsControlView.LvlControlType.DigiDim:
					//DALI arc level 0 to 254
					levelOrbit.lowerLimit = 0;
					levelOrbit.upperLimit = 254;
					levelOrbit.orbitRange = 254;
					levelOrbit.defaultValue = 254;
					levelOrbit.ignoreSnap = true;
					// Ratio 1 gives 135 + 270 = 405, wrapped to 45, the arc end, so the value is
					// 254.
					SetOrbitToRatio(levelOrbit, 1);
					break;
				default:
					//Reset: the type set next puts the orbit back
					break;
			}
		}

		//the CT orbit runs over the page's mired range, warm at the start
		void SetCTLimits()
		{
			// Also called on each touch down of the CT orbit, so the range follows the current
			// group.
			ctOrbit.lowerLimit = (int)AppData.CurrentGroup.LowestMired;
			ctOrbit.upperLimit = (int)AppData.CurrentGroup.HighestMired;
			ctOrbit.orbitRange = ctOrbit.upperLimit - ctOrbit.lowerLimit;
		}

		/// <summary>
		/// Reverses the value so the arc start reads the highest mireds: with limits 153 and 500,
		/// value 153 gives 500 and value 500 gives 153.
		/// </summary>
		uint GetMireds()
		{
			return (uint)(ctOrbit.upperLimit + ctOrbit.lowerLimit - ctOrbit.currentOrbitValue);
		}

		/// <summary>
		/// Nearest default by mired distance; OrderBy is stable, so a tie goes to the entry listed
		/// first: 350 is 50 from both 400 and 300 and takes 400's colour.
		/// </summary>
		Android.Graphics.Color CTColour(uint mireds)
		{
			CTDefault nearest = defaultTemperatures.OrderBy(ct => Math.Abs(ct.mireds - (int)mireds)).First();

			return nearest.color.ToAndroid();
		}

		//puts the blob at a ratio (0-1) along the orbit and takes the orbit's value from there
		void SetOrbitToRatio(Orbit orbit, double ratio)
		{
			// e.g. ratio 0.5 gives 270, and 0.9 gives 378, wrapped to 18; no ratio from 0 to 1
			// lands in the cut-out.
			double degrees = orbitStartAngle + ratio * orbitSweepAngle;

			if (degrees >= 360)
			{
				degrees = degrees - 360;
			}

			orbit.touchDegrees = degrees;
			// The snap in GetAdjustedDegrees may move the angle before the value is read again.
			orbit.GetAdjustedDegrees();
			orbit.GetCurrOrbitVal();
		}

		//sets the colour orbits from the view's RGB (SetRGB)
		void SetOrbitsToRGB()
		{
			// RGBToHSV gives hue 0 to 360 with saturation and value 0 to 1, so hue is divided by
			// 360 for a ratio: pure green, hue 120, sits a third of the way along, at 225 degrees.
			float[] hsv = new float[3];
			Android.Graphics.Color.RGBToHSV(orbitsControlView.Red, orbitsControlView.Green, orbitsControlView.Blue, hsv);

			hue = hsv[0];
			saturation = hsv[1];
			SetOrbitToRatio(hueOrbit, hue / 360);
			SetOrbitToRatio(saturationOrbit, saturation);

			//only an app colour takes its brightness from the level orbit
			if (orbitsControlView.OrbitControlType == GroupPage.OrbitControlType.RGB_APP)
			{
				level = hsv[2];
				SetOrbitToRatio(levelOrbit, level);
			}
		}

		/// <summary>
		/// Hue and saturation orbits are created together, so the hue check also covers the
		/// saturation orbit.
		/// </summary>
		void SetOrbitsDisabled()
		{
			levelOrbit.OrbitDisabled = orbitsControlView.LevelOrbitDisabled;

			if (ctOrbit != null)
			{
				ctOrbit.OrbitDisabled = orbitsControlView.CtOrbitDisabled;
			}

			if (hueOrbit != null)
			{
				hueOrbit.OrbitDisabled = orbitsControlView.RgbOrbitDisabled;
				saturationOrbit.OrbitDisabled = orbitsControlView.SaturationOrbitDisabled;
			}
		}

		Android.Graphics.Color RGBColour()
		{
			//a light's level is sent apart from its colour
			float value = orbitsControlView.OrbitControlType == GroupPage.OrbitControlType.RGB_APP ? level : 1f;

			// e.g. hue 120, saturation 1 and value 0.5 give a mid green.
			return new Android.Graphics.Color(Android.Graphics.Color.HSVToColor(new float[] { hue, saturation, value }));
		}

		/// <summary>
		/// The swatch shows the RGB colour for the colour types, the CT colour for CT, and
		/// otherwise a grey at the current level.
		/// </summary>
		Android.Graphics.Color SwatchColour(Android.Graphics.Color ctCol)
		{
			if (hueOrbit != null)
			{
				return RGBColour();
			}
			else if (ctOrbit != null)
			{
				return ctCol;
			}

			return new Android.Graphics.Color(Android.Graphics.Color.HSVToColor(new float[] { 0, 0, level }));
		}

		/// <summary>
		/// A timer is made only when none exists, so calls during an animation keep the one timer;
		/// the frame callback disposes it once all orbits have settled.
		/// </summary>
		void StartAnimation()
		{
			animating = true;

			if (timerState.animationControlTimer == null)
			{
				timerState.animationControlTimer = new Timer(timerDelegate, timerState, animationInterval, animationInterval);
			}
		}

		/// <summary>
		/// The timer calls this on a thread-pool thread; the orbit work is posted to the main
		/// thread, where drawing and touch handling also run.
		/// </summary>
		void OnAnimationFrame(Object state)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				animating = false;

				foreach (Orbit orbit in orbits)
				{
					orbit.UpdateMorph();

					// Animation continues while any orbit has a radius morph under way or a width
					// or blob radius not yet at its target.
					if (orbit.Morphing || orbit.currOrbitWidth != orbit.morphedOrbitWidth || orbit.currBlobRadius != orbit.morphedBlobRadius)
					{
						animating = true;
					}
				}

				if (!animating && timerState.animationControlTimer != null)
				{
					timerState.animationControlTimer.Dispose();
					timerState.animationControlTimer = null;
				}

				Invalidate();
			});
		}

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);

			SizeOrbits(w, h);
		}

		/// <summary>
		/// Lays the orbits out from the smaller side: e.g. 800 by 600 gives radius 300, swatch 75,
		/// blob 30 with adjustment 8, outer radius 255, and for three orbits spacing 60 with radii
		/// 255, 195 and 135, radius adjustment 15 and width adjustment 8.
		/// </summary>
		void SizeOrbits(int w, int h)
		{
			float radius = Math.Min(w, h) / 2f;

			centerX = w / 2f;
			centerY = h / 2f;
			swatchRadius = radius / 4;

			//whole pixels so that the morphing steps land on them
			Orbit.baseBlobRadius = (float)Math.Round(radius / 10);
			Orbit.blobRadiusAdjustment = (float)Math.Round(Orbit.baseBlobRadius / 4);

			//room for the outer blob at the edge and for the swatch in the middle
			float outerRadius = radius - Orbit.baseBlobRadius * 1.5f;
			orbitSpacing = (outerRadius - swatchRadius) / orbits.Count;

			Orbit.orbitRadiusAdjustment = (float)Math.Round(orbitSpacing / 4);
			Orbit.orbitWidthAdjustment = (float)Math.Round(Orbit.orbitRadiusAdjustment / 2);

			for (int i = 0; i < orbits.Count; i++)
			{
				// Index 0 is outermost; each later orbit sits one spacing further in.
				orbits[i].baseOrbitRadius = outerRadius - orbitSpacing * i;
				// Setting Center also rebuilds the static gradients around the new centre.
				orbits[i].Center = new Android.Graphics.PointF(centerX, centerY);
				orbits[i].Selected = false;

				if (orbitsControlView.Minimised)
				{
					orbits[i].Minimise();
				}
				else
				{
					orbits[i].StandardOrbit();
				}

				orbits[i].setToMorphedValues();
			}
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

			paint.AntiAlias = true;
			paint.SetShader(null);
			paint.SetStyle(Paint.Style.Fill);

			if (orbitsControlView.ShowBackground)
			{
				// Alpha 100 of 255: a translucent dark disc filling the smaller side.
				paint.Color = Android.Graphics.Color.Argb(100, 0, 0, 0);
				canvas.DrawCircle(centerX, centerY, Math.Min(Width, Height) / 2f, paint);
			}

			Android.Graphics.Color ctCol = Android.Graphics.Color.White;

			// The CT colour is worked out once per frame and shared by the CT orbit's blob and the
			// swatch.
			if (ctOrbit != null)
			{
				ctCol = CTColour(GetMireds());
			}

			//hue first, the saturation orbit is drawn in its hue
			foreach (Orbit orbit in orbits)
			{
				// Each returned value is stored before the next orbit is drawn, so in RGB order
				// the saturation arc uses the hue the hue orbit just returned.
				float value = orbit.Draw(canvas, hue, saturation, level, ctCol);

				if (orbit.orbitType == OrbitsControlView.OrbitType.hue)
				{
					hue = value;
				}
				else if (orbit.orbitType == OrbitsControlView.OrbitType.saturation)
				{
					saturation = value;
				}
				else if (orbit.orbitType == OrbitsControlView.OrbitType.level)
				{
					level = value;
				}
			}

			//the swatch in the middle shows the value set
			paint.SetShader(null);
			paint.SetStyle(Paint.Style.Fill);
			paint.Color = SwatchColour(ctCol);
			canvas.DrawCircle(centerX, centerY, swatchRadius, paint);
		}

		/// <summary>
		/// Tracks one pointer: down picks an orbit or the swatch, move drags the selected orbit, up
		/// or cancel releases; returning true for every event keeps Android sending the rest of the
		/// gesture to this view.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			if (orbitsControlView == null)
			{
				return true;
			}

			// Masking strips the pointer index bits, so another finger going down arrives as a
			// pointer-down action and falls to default.
			var action = e.Action & MotionEventActions.Mask;
			int pointerIndex;

			switch (action)
			{
				case MotionEventActions.Down:
					// Touches are ignored while the control is minimised.
					if (!orbitsControlView.Minimised)
					{
						activePointerId = e.GetPointerId(0);
						xTouch = e.GetX();
						yTouch = e.GetY();

						selectedOrbit = OrbitHitTest(xTouch, yTouch);

						if (selectedOrbit != null)
						{
							// Refreshes the mired range first so the value is read against the
							// current group's limits.
							if (selectedOrbit == ctOrbit)
							{
								SetCTLimits();
							}

							SelectOrbit(selectedOrbit);
							// Moving at once sets the value under the finger on touch down, not
							// only on drag.
							MoveOrbit();
						}
						else
						{
							swatchTouched = SwatchHitTest(xTouch, yTouch);
						}
						Invalidate();
					}
					break;
				case MotionEventActions.Move:
					// The tracked pointer's index can change as other fingers come and go; -1
					// means it is not in this event.
					pointerIndex = e.FindPointerIndex(activePointerId);

					if ((pointerIndex != -1) && (selectedOrbit != null))
					{
						xTouch = e.GetX(pointerIndex);
						yTouch = e.GetY(pointerIndex);

						MoveOrbit();
						Invalidate();
					}
					break;
				case MotionEventActions.Up:
				case MotionEventActions.Cancel:
					if (selectedOrbit != null)
					{
						ReleaseOrbits();
					}
					else if (swatchTouched && action == MotionEventActions.Up)
					{
						// A tap needs the press to have started on the swatch and to end with Up,
						// not Cancel; where the finger lifts is not checked.
						orbitsControlView.SwatchTap();
					}

					swatchTouched = false;
					activePointerId = InvalidPointerId;
					Invalidate();
					break;
				default:
					break;
			}

			return true;
		}

		//the orbit whose path is nearest the touch, within half the spacing between orbits
		Orbit OrbitHitTest(float x, float y)
		{
			// Only distance from the centre counts, not angle, so a touch in the cut-out also
			// selects; ties go to the later, inner orbit because of <=: with radii 255, 195 and
			// 135 and spacing 60, a touch at radius 225 is 30 from both outer orbits and picks
			// 195, at 240 picks 255, and at 290 picks none.
			double touchRadius = Math.Sqrt((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY));
			double nearestDistance = orbitSpacing / 2;
			Orbit nearest = null;

			foreach (Orbit orbit in orbits)
			{
				double distance = Math.Abs(touchRadius - orbit.currOrbitRadius);

				if (!orbit.OrbitDisabled && distance <= nearestDistance)
				{
					nearest = orbit;
					nearestDistance = distance;
				}
			}

			return nearest;
		}

		bool SwatchHitTest(float x, float y)
		{
			// Inclusive: a touch exactly swatchRadius from the centre counts.
			return Math.Sqrt((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY)) <= swatchRadius;
		}

		//the selected orbit widens, the orbits outside it rise and those inside it lower
		void SelectOrbit(Orbit selected)
		{
			// Orbits before the selected one in the list (further out) rise and those after it
			// (further in) lower: e.g. selecting saturation at 195 with adjustment 15 moves hue
			// from 255 to 270 and level from 135 to 120, while the selected arc's width targets 2
			// plus the width adjustment.
			bool outside = true;

			foreach (Orbit orbit in orbits)
			{
				if (orbit == selected)
				{
					orbit.Selected = true;
					orbit.StandardOrbit();
					outside = false;
				}
				else if (outside)
				{
					orbit.RaiseOrbit();
				}
				else
				{
					orbit.LowerOrbit();
				}
			}

			StartAnimation();
		}

		/// <summary>
		/// Every orbit goes back to its resting radius, width and blob, animated by the timer.
		/// </summary>
		void ReleaseOrbits()
		{
			foreach (Orbit orbit in orbits)
			{
				orbit.Selected = false;
				orbit.StandardOrbit();
			}

			selectedOrbit = null;
			StartAnimation();
		}

		/// <summary>
		/// Needs selectedOrbit set; after the orbit takes the new angle, hue, saturation or level
		/// follows it the same way Draw works them out, before the values are sent; for CT the
		/// mireds come from the orbit's value in SendOrbitValue.
		/// </summary>
		void MoveOrbit()
		{
			selectedOrbit.UpdatePos(xTouch, yTouch, centerX, centerY);

			if (selectedOrbit == hueOrbit)
			{
				hue = (float)(gradientStep * hueOrbit.adjustedDegrees);
			}
			else if (selectedOrbit == saturationOrbit)
			{
				saturation = (float)saturationOrbit.currentOrbitValue / 100;
			}
			else if (selectedOrbit == levelOrbit)
			{
				level = (float)levelStep * (float)levelOrbit.adjustedDegrees;
			}

			SendOrbitValue();
		}

		//hands the values to the view, which raises OrbitValueChanged
		void SendOrbitValue()
		{
			// Starts from the view's own values so those without an orbit pass through unchanged;
			// RGB comes from HSV (full brightness for RGB_LIGHT), and the level sent is the level
			// orbit's value in its own range, e.g. -100 to 100 for the proportional type.
			int red = orbitsControlView.Red;
			int green = orbitsControlView.Green;
			int blue = orbitsControlView.Blue;
			uint mireds = orbitsControlView.Mireds;

			if (hueOrbit != null)
			{
				Android.Graphics.Color colour = RGBColour();
				red = colour.R;
				green = colour.G;
				blue = colour.B;
			}

			if (ctOrbit != null)
			{
				mireds = GetMireds();
			}

			orbitsControlView.SetOrbitValue(red, green, blue, mireds, levelOrbit.currentOrbitValue, selectedOrbit.orbitType, true);
		}
	}
}
