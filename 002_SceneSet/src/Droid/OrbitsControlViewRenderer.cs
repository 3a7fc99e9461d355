using System;
using System.Linq;
using System.Threading;
using SceneSet;
using SceneSet.PlatformHelpers;
using Android.Graphics;
using System.Drawing;
using Xamarin.Forms.Platform.Android;

namespace SceneSet.Droid
{
	public class Orbit
	{
		public OrbitsControlView.OrbitType orbitType;

		public float baseOrbitRadius;
		public static float orbitRadiusAdjustment;
		public static float baseOrbitWidth = 2f;

		public static float baseBlobRadius;
		public static float blobRadiusAdjustment;
		public static float orbitWidthAdjustment;

		public float currOrbitRadius;
		public float morphedOrbitRadius;

		public float currOrbitWidth;
		public float morphedOrbitWidth;

		public float currBlobRadius;
		public float morphedBlobRadius;

		public double touchDegrees = 270;

		public int orbitRange = 100;
		public int currentOrbitValue = 100;
		public int upperLimit = 100;

		private bool morphing = false;
		public bool Morphing
		{
			get { return morphing; }
		}

		public bool expanding = false;
		private bool selected = false;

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

		public System.Drawing.PointF blobPoint;
		private Android.Graphics.Color blobColour = Android.Graphics.Color.Rgb(Convert.ToInt32(255), Convert.ToInt32(255), Convert.ToInt32(255));

		public double touchRadians;
		public double adjustedDegrees;
		public bool ignoreSnap = true;
		private int SNAP_TOLERANCE;
		private int SNAP_TOLERANCE_NEG;

		private bool HaveSnappedToZero = true; //start as if opening to prevent snapping on first set

		public bool OrbitDisabled = false;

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
			double xDiff = blobPoint.X - x;
			double yDiff = blobPoint.Y - y;

			xDiff = xDiff < 0 ? xDiff * -1 : xDiff;
			yDiff = yDiff < 0 ? yDiff * -1 : yDiff;

			return Math.Sqrt(xDiff * xDiff + yDiff * yDiff);
		}

		public void RaiseOrbit()
		{
			morphedOrbitRadius = baseOrbitRadius + Orbit.orbitRadiusAdjustment;
			morphedBlobRadius = baseBlobRadius - Orbit.blobRadiusAdjustment;

			expanding = true;
			morphing = true;
		}

		public void LowerOrbit()
		{
			morphedOrbitRadius = baseOrbitRadius - Orbit.orbitRadiusAdjustment;
			morphedBlobRadius = baseBlobRadius - Orbit.blobRadiusAdjustment;

			expanding = false;
			morphing = true;
		}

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

		public void Minimise()
		{
			currOrbitRadius = 10;
			morphedOrbitRadius = 10;
			morphedBlobRadius = baseBlobRadius - Orbit.blobRadiusAdjustment;

			expanding = false;
			morphing = true;
		}

		public void setToMorphedValues()
		{
			currOrbitRadius = morphedOrbitRadius;
			currOrbitWidth = morphedOrbitWidth;
			currBlobRadius = morphedBlobRadius;
		}

		public void UpdatePos(double xTouch, double yTouch, double centerX, double centerY)
		{
			if (selected)
			{
				CalcOrbitPos(xTouch, yTouch, centerX, centerY);
			}
		}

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
				
			GetAdjustedDegrees();
			GetCurrOrbitVal();
		}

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

			if (!ignoreSnap)
			{
				if (usingSnap)
				{
					if (HaveSnappedToZero)
					{
						if (IsInsideSnapRange())
						{
							currentOrbitValue = 0;
							int defaultValueAdjusted = defaultValue - lowerLimit;
							touchDegrees = OrbitsControlViewRenderer.orbitStartAngle + defaultValueAdjusted * (OrbitsControlViewRenderer.orbitSweepAngle / orbitRange);
						}
						else
						{
							HaveSnappedToZero = false;
						}
					}
					else
					{
						if (currentOrbitValue == 0)
						{
							HaveSnappedToZero = true;
						}
					}
				}
			}
		}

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

		public void GetCurrOrbitVal()
		{
			//get the ratio of this angle against orbitSweepAngle
			double valueRatio = adjustedDegrees / OrbitsControlViewRenderer.orbitSweepAngle;

			//find this ratio as a percentage
			double valPercent = valueRatio * 100.0d;

			//find this value percentage against the total range
			double rangeVal = (double)orbitRange /100.0d;

			double valueInRange = rangeVal * valPercent;

			//remap total range from 0-100 onto the actual range
			currentOrbitValue = lowerLimit + Convert.ToInt32(valueInRange);

			if (Settings.Connection == Settings.ConnectionType.Wyze)
			{
				//for wyze, no white so 0 cannot be set
				if (currentOrbitValue <= 0)
				{
					currentOrbitValue = lowerLimit + Convert.ToInt32(orbitRange / 100.0d);
				}
			}
		}

		public int lowerLimit = 0;
		public int defaultValue = 50;

		public Android.Graphics.Color BlobColour
		{
			set
			{
				blobColour = value;
			}
		}

		public bool usingSnap = false;
		public static Android.Graphics.SweepGradient hueGradient;
		public static Android.Graphics.SweepGradient levelGradient;
		public static Android.Graphics.SweepGradient ctGradient;
		private Android.Graphics.PointF center;
		public Android.Graphics.PointF Center
		{
			get { return center; }
			set
			{
				center = value;

				if(orbitType == OrbitsControlView.OrbitType.hue)
				{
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

					Matrix gradientMatrix = new Matrix();
					Orbit.hueGradient.GetLocalMatrix(gradientMatrix);
					gradientMatrix.PostTranslate(center.X * -1, center.Y * -1);
					gradientMatrix.PostRotate(135);
					gradientMatrix.PostTranslate(center.X, center.Y);
					hueGradient.SetLocalMatrix(gradientMatrix);
				}
				else if(orbitType == OrbitsControlView.OrbitType.level)
				{
					int[] colours2 = new int[]
					{
						(int)Android.Graphics.Color.Black,
						(int)Android.Graphics.Color.White,
						(int)Android.Graphics.Color.White
					};

					float[] positions2 = new float[3]
					{
						(float)0.0,	// offset for first colour
						(float)(0.75),
						(float)(1.0)	// offset for last colour
					};

					Orbit.levelGradient = new SweepGradient(center.X, center.Y, colours2, positions2);

					Matrix gradientMatrix2 = new Matrix();
					Orbit.levelGradient.GetLocalMatrix(gradientMatrix2);
					gradientMatrix2.PostTranslate(center.X * -1, center.Y * -1);
					gradientMatrix2.PostRotate(135);
					gradientMatrix2.PostTranslate(center.X, center.Y);
					levelGradient.SetLocalMatrix(gradientMatrix2);
				}
				else if(orbitType == OrbitsControlView.OrbitType.ct)
				{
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

		public float Draw(Canvas canvas, float hue, float saturation, float level, Android.Graphics.Color ctCol)
		{

			float returnVal;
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

			Android.Graphics.Paint paint = new Android.Graphics.Paint();
			paint.StrokeCap = Paint.Cap.Butt;
			paint.AntiAlias = true;

			paint.StrokeWidth = currOrbitWidth;
			RectF oval = new RectF();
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

				blobPoint = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)OrbitsControlViewRenderer.DegreesToRadians(touchDegrees), currOrbitRadius, center.X, center.Y);

				float gradientStep = (float)OrbitsControlViewRenderer.gradientStep;

				if (selected)
				{
					hue = (float)(gradientStep * adjustedDegrees);
				}

				blobColour = new Android.Graphics.Color((int)(Android.Graphics.Color.HSVToColor(new float[] { hue, (float)(1.0), (float)(1.0) })));
				paint.Color = blobColour;

				returnVal = hue;
			}
			else if (orbitType == OrbitsControlView.OrbitType.saturation)
			{
				int[] colours = new int[]{
					(int)Android.Graphics.Color.White,
					(int)Android.Graphics.Color.HSVToColor(new[] {hue, (float)(1.0), (float)(1.0)})
				};

				Android.Graphics.Color eCol = new Android.Graphics.Color((int)(Android.Graphics.Color.HSVToColor(new float[] { hue, (float)(1.0), (float)(1.0) })));

				var endColour = eCol;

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

				float[] positions = new float[] { (float)0.0, (float)(1.0)};

				SweepGradient satGradient = new SweepGradient(center.X, center.Y, colours, positions);

				Matrix gradientMatrix2 = new Matrix();
				satGradient.GetLocalMatrix(gradientMatrix2);
				gradientMatrix2.PostTranslate(center.X * -1, center.Y * -1);
				gradientMatrix2.PostRotate(135);
				gradientMatrix2.PostTranslate(center.X, center.Y);
				satGradient.SetLocalMatrix(gradientMatrix2);

				paint.SetShader(satGradient);
				canvas.DrawArc(oval, (float)OrbitsControlViewRenderer.orbitStartAngle,
					(float)OrbitsControlViewRenderer.orbitSweepAngle, false, paint);

				blobPoint = OrbitsControlViewRenderer.ConstrainTouchPosToCircle((float)OrbitsControlViewRenderer.DegreesToRadians(touchDegrees), currOrbitRadius, center.X, center.Y);

				saturation = (float)currentOrbitValue / 100;

				blobColour = new Android.Graphics.Color((int)(Android.Graphics.Color.HSVToColor(new float[] { hue, saturation, (float)(1.0) })));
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

				level = (float)OrbitsControlViewRenderer.levelStep * (float)adjustedDegrees;

				blobColour = new Android.Graphics.Color((int)(Android.Graphics.Color.HSVToColor(new float[] { 0, 0, level })));
				paint.Color = blobColour;
				returnVal = level;
			}
			else if (orbitType == OrbitsControlView.OrbitType.ct)
			{
				Android.Graphics.Color bCol = OrbitsControlViewRenderer.defaultTemperatures.ElementAt(0).color.ToAndroid();

				paint.Color = bCol;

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

				blobColour = ctCol;
				paint.Color = blobColour;
			}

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

	class OrbitTimerState
	{
		public Timer animationControlTimer;
	}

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
}
