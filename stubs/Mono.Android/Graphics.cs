// Stand-in for Xamarin.Android's Android.Graphics (and .Drawables): bitmaps, canvas, paint and shaders, drawn by SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>An ARGB colour; the named colours are Xamarin.Android's (the .NET colour table).</summary>
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(byte r, byte g, byte b, byte a)
        {
            argb = (a << 24) | (r << 16) | (g << 8) | b;
        }

        public byte A
        {
            get { return (byte)(argb >> 24); }
        }

        public byte R
        {
            get { return (byte)(argb >> 16); }
        }

        public byte G
        {
            get { return (byte)(argb >> 8); }
        }

        public byte B
        {
            get { return (byte)argb; }
        }

        public int ToArgb()
        {
            return argb;
        }

        public static implicit operator int(Color color)
        {
            return color.argb;
        }

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color((byte)red, (byte)green, (byte)blue, (byte)alpha);
        }

        public static Color Rgb(int red, int green, int blue)
        {
            return new Color((byte)red, (byte)green, (byte)blue, 255);
        }

        /// <summary>Skia's SkHSVToColor: hue in degrees [0, 360), saturation and value in [0, 1].</summary>
        public static int HSVToColor(float[] hsv)
        {
            float s = Math.Clamp(hsv[1], 0f, 1f);
            float v = Math.Clamp(hsv[2], 0f, 1f);
            int vByte = Round(v * 255);
            if (Math.Abs(s) <= 1f / 4096)
            {
                return Rgb(vByte, vByte, vByte);
            }
            float hx = (hsv[0] < 0 || hsv[0] >= 360) ? 0 : hsv[0] / 60;
            float w = (float)Math.Floor(hx);
            float f = hx - w;
            int p = Round((1 - s) * v * 255);
            int q = Round((1 - (s * f)) * v * 255);
            int t = Round((1 - (s * (1 - f))) * v * 255);
            switch ((int)w)
            {
                case 0:
                    return Rgb(vByte, t, p);
                case 1:
                    return Rgb(q, vByte, p);
                case 2:
                    return Rgb(p, vByte, t);
                case 3:
                    return Rgb(p, q, vByte);
                case 4:
                    return Rgb(t, p, vByte);
                default:
                    return Rgb(vByte, p, q);
            }
        }

        /// <summary>Skia's SkRGBToHSV: hue in degrees, saturation and value in [0, 1].</summary>
        public static void RGBToHSV(int red, int green, int blue, float[] hsv)
        {
            int min = Math.Min(red, Math.Min(green, blue));
            int max = Math.Max(red, Math.Max(green, blue));
            int delta = max - min;
            float v = max / 255f;
            if (delta == 0)
            {
                hsv[0] = 0;
                hsv[1] = 0;
                hsv[2] = v;
                return;
            }
            float s = (float)delta / max;
            float h;
            if (red == max)
            {
                h = (float)(green - blue) / delta;
            }
            else if (green == max)
            {
                h = 2 + (float)(blue - red) / delta;
            }
            else
            {
                h = 4 + (float)(red - green) / delta;
            }
            h *= 60;
            if (h < 0)
            {
                h += 360;
            }
            hsv[0] = h;
            hsv[1] = s;
            hsv[2] = v;
        }

        static int Round(float x)
        {
            return (int)Math.Floor(x + 0.5f);
        }

        public static Color Black => new Color(System.Drawing.Color.Black.ToArgb());
        public static Color White => new Color(System.Drawing.Color.White.ToArgb());
        public static Color Red => new Color(System.Drawing.Color.Red.ToArgb());
        public static Color Green => new Color(System.Drawing.Color.Green.ToArgb());
        public static Color Blue => new Color(System.Drawing.Color.Blue.ToArgb());
        public static Color Yellow => new Color(System.Drawing.Color.Yellow.ToArgb());
        public static Color Cyan => new Color(System.Drawing.Color.Cyan.ToArgb());
        public static Color Magenta => new Color(System.Drawing.Color.Magenta.ToArgb());
        public static Color DarkGray => new Color(System.Drawing.Color.DarkGray.ToArgb());
        public static Color DarkSlateGray => new Color(System.Drawing.Color.DarkSlateGray.ToArgb());
        public static Color Transparent => new Color(0);

        public override string ToString()
        {
            return $"Color [A={A}, R={R}, G={G}, B={B}]";
        }

        internal SKColor ToSkia()
        {
            return new SKColor((uint)argb);
        }
    }

    public class Rect : Java.Lang.Object
    {
        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        public int Width()
        {
            return Right - Left;
        }

        public int Height()
        {
            return Bottom - Top;
        }

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public void Inset(int dx, int dy)
        {
            Left += dx;
            Top += dy;
            Right -= dx;
            Bottom -= dy;
        }
    }

    public class RectF : Java.Lang.Object
    {
        public RectF()
        {
        }

        public RectF(float left, float top, float right, float bottom)
        {
            Set(left, top, right, bottom);
        }

        public RectF(Rect r)
        {
            Set(r.Left, r.Top, r.Right, r.Bottom);
        }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }

        public float Width()
        {
            return Right - Left;
        }

        public float Height()
        {
            return Bottom - Top;
        }

        public void Set(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        internal SKRect ToSkia()
        {
            return new SKRect(Left, Top, Right, Bottom);
        }
    }

    public class PointF : Java.Lang.Object
    {
        public PointF()
        {
        }

        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }

    /// <summary>A 3x3 transform; Pre* applies the new step first, Post* after, as Android's Matrix.</summary>
    public class Matrix : Java.Lang.Object
    {
        internal SKMatrix sk = SKMatrix.Identity;

        public bool IsIdentity
        {
            get { return sk.IsIdentity; }
        }

        public void Set(Matrix src)
        {
            sk = src == null ? SKMatrix.Identity : src.sk;
        }

        public void Reset()
        {
            sk = SKMatrix.Identity;
        }

        public bool PreRotate(float degrees)
        {
            sk = sk.PreConcat(Rotation(degrees));
            return true;
        }

        public bool PostRotate(float degrees)
        {
            sk = sk.PostConcat(Rotation(degrees));
            return true;
        }

        public bool PostTranslate(float dx, float dy)
        {
            sk = sk.PostConcat(SKMatrix.CreateTranslation(dx, dy));
            return true;
        }

        /// <summary>As Skia's setRotate: sine and cosine within 1/4096 of zero snap to zero (90 degrees is exact).</summary>
        static SKMatrix Rotation(float degrees)
        {
            double radians = degrees * Math.PI / 180;
            float sin = (float)Math.Sin(radians);
            float cos = (float)Math.Cos(radians);
            sin = Math.Abs(sin) <= 1f / 4096 ? 0 : sin;
            cos = Math.Abs(cos) <= 1f / 4096 ? 0 : cos;
            return new SKMatrix(cos, -sin, 0, sin, cos, 0, 0, 0, 1);
        }
    }

    public class Path : Java.Lang.Object
    {
        internal readonly SKPath sk = new SKPath();

        public void MoveTo(float x, float y)
        {
            sk.MoveTo(x, y);
        }

        public void LineTo(float x, float y)
        {
            sk.LineTo(x, y);
        }

        public void Close()
        {
            sk.Close();
        }
    }

    public class Shader : Java.Lang.Object
    {
        SKMatrix? localMatrix;

        public enum TileMode
        {
            Clamp,
            Repeat,
            Mirror,
        }

        /// <summary>Copies the local matrix into localM and returns true, if the shader has one.</summary>
        public bool GetLocalMatrix(Matrix localM)
        {
            if (localMatrix == null)
            {
                return false;
            }
            localM.sk = localMatrix.Value;
            return true;
        }

        public void SetLocalMatrix(Matrix localM)
        {
            localMatrix = localM == null || localM.IsIdentity ? (SKMatrix?)null : localM.sk;
        }

        internal virtual SKShader Create()
        {
            return SKShader.CreateEmpty();
        }

        internal SKShader ToSkia()
        {
            var shader = Create();
            return localMatrix == null ? shader : shader.WithLocalMatrix(localMatrix.Value);
        }

        internal static SKColor[] Colors(int[] colors)
        {
            return Array.ConvertAll(colors, c => new SKColor((uint)c));
        }

        internal static SKShaderTileMode Skia(TileMode tile)
        {
            return tile == TileMode.Repeat ? SKShaderTileMode.Repeat : tile == TileMode.Mirror ? SKShaderTileMode.Mirror : SKShaderTileMode.Clamp;
        }
    }

    public class LinearGradient : Shader
    {
        readonly SKPoint start;
        readonly SKPoint end;
        readonly int[] colors;
        readonly float[] positions;
        readonly TileMode tile;

        public LinearGradient(float x0, float y0, float x1, float y1, int[] colors, float[] positions, TileMode tile)
        {
            start = new SKPoint(x0, y0);
            end = new SKPoint(x1, y1);
            this.colors = colors;
            this.positions = positions;
            this.tile = tile;
        }

        internal override SKShader Create()
        {
            return SKShader.CreateLinearGradient(start, end, Colors(colors), positions, Skia(tile));
        }
    }

    public class RadialGradient : Shader
    {
        readonly SKPoint center;
        readonly float radius;
        readonly int[] colors;
        readonly float[] stops;
        readonly TileMode tile;

        public RadialGradient(float centerX, float centerY, float radius, int[] colors, float[] stops, TileMode tileMode)
        {
            center = new SKPoint(centerX, centerY);
            this.radius = radius;
            this.colors = colors;
            this.stops = stops;
            tile = tileMode;
        }

        internal override SKShader Create()
        {
            return SKShader.CreateRadialGradient(center, radius, Colors(colors), stops, Skia(tile));
        }
    }

    /// <summary>Colours round the centre, starting at 3 o'clock and going clockwise.</summary>
    public class SweepGradient : Shader
    {
        readonly SKPoint center;
        readonly int[] colors;
        readonly float[] positions;

        public SweepGradient(float cx, float cy, int[] colors, float[] positions)
        {
            center = new SKPoint(cx, cy);
            this.colors = colors;
            this.positions = positions;
        }

        internal override SKShader Create()
        {
            return SKShader.CreateSweepGradient(center, Colors(colors), positions);
        }
    }

    /// <summary>Android's paint defaults: black, fill, hairline stroke, no anti-alias, 12px text.</summary>
    public class Paint : Java.Lang.Object
    {
        Style style = Style.Fill;
        Shader shader;

        public enum Style
        {
            Fill,
            Stroke,
            FillAndStroke,
        }

        public enum Cap
        {
            Butt,
            Round,
            Square,
        }

        public enum Align
        {
            Left,
            Center,
            Right,
        }

        public Color Color { get; set; } = new Color(unchecked((int)0xFF000000));
        public bool AntiAlias { get; set; }
        public float StrokeWidth { get; set; }
        public Cap StrokeCap { get; set; } = Cap.Butt;
        public float TextSize { get; set; } = 12;
        public Align TextAlign { get; set; } = Align.Left;

        public int Alpha
        {
            get { return Color.A; }
            set { Color = new Color(Color.R, Color.G, Color.B, (byte)value); }
        }

        public void SetStyle(Style style)
        {
            this.style = style;
        }

        public Style GetStyle()
        {
            return style;
        }

        public Shader SetShader(Shader shader)
        {
            this.shader = shader;
            return shader;
        }

        internal SKPaint ToSkia()
        {
            return new SKPaint
            {
                Color = Color.ToSkia(),
                IsAntialias = AntiAlias,
                StrokeWidth = StrokeWidth,
                Style = style == Style.Stroke ? SKPaintStyle.Stroke : style == Style.FillAndStroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
                StrokeCap = StrokeCap == Cap.Round ? SKStrokeCap.Round : StrokeCap == Cap.Square ? SKStrokeCap.Square : SKStrokeCap.Butt,
                Shader = shader?.ToSkia(),
            };
        }
    }

    /// <summary>Pixels in SkiaSharp (premultiplied RGBA, as Android's ARGB_8888); decoded bitmaps are immutable.</summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        internal SKBitmap sk;
        readonly bool mutable;

        public enum Config
        {
            Argb8888,
        }

        public enum CompressFormat
        {
            Jpeg,
            Png,
            Webp,
        }

        internal Bitmap(SKBitmap sk, bool mutable)
        {
            this.sk = sk;
            this.mutable = mutable;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsRecycled { get; private set; }

        public bool IsMutable
        {
            get { return mutable; }
        }

        internal static SKBitmap Allocate(int width, int height)
        {
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return bitmap;
        }

        internal static Bitmap Wrap(SKBitmap sk, bool mutable)
        {
            return new Bitmap(sk, mutable) { Width = sk.Width, Height = sk.Height };
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
            {
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            }
            return Wrap(Allocate(width, height), true);
        }

        /// <summary>As Android: the subset, transformed by m; the result is the size of the transformed bounds.</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            if (x < 0 || y < 0)
            {
                throw new Java.Lang.IllegalArgumentException("x and y must be >= 0");
            }
            if (width <= 0 || height <= 0)
            {
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            }
            if (x + width > source.Width || y + height > source.Height)
            {
                throw new Java.Lang.IllegalArgumentException("x + width must be <= bitmap.width() and y + height must be <= bitmap.height()");
            }
            bool identity = m == null || m.IsIdentity;
            if (!source.mutable && x == 0 && y == 0 && width == source.Width && height == source.Height && identity)
            {
                return source;
            }
            var dst = new SKRect(0, 0, width, height);
            var device = identity ? dst : m.sk.MapRect(dst);
            var result = Allocate((int)Math.Floor(device.Width + 0.5f), (int)Math.Floor(device.Height + 0.5f));
            using (var canvas = new SKCanvas(result))
            using (var image = SKImage.FromBitmap(source.sk))
            using (var paint = new SKPaint { IsAntialias = !identity && !RectStaysRect(m.sk) })
            {
                if (!identity)
                {
                    canvas.Translate(-device.Left, -device.Top);
                    canvas.Concat(m.sk);
                }
                var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
                canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), dst, sampling, paint);
            }
            return Wrap(result, true);
        }

        static bool RectStaysRect(SKMatrix m)
        {
            return m.Persp0 == 0 && m.Persp1 == 0 && ((m.SkewX == 0 && m.SkewY == 0) || (m.ScaleX == 0 && m.ScaleY == 0));
        }

        /// <summary>Writes a real JPEG, PNG or WebP file; JPEG drops the alpha, as Android's encoder does.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (quality < 0 || quality > 100)
            {
                throw new Java.Lang.IllegalArgumentException("quality must be 0..100");
            }
            var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            // This stub makes no recycled check before encoding, unlike Android, which throws
            // IllegalStateException when compress is called on a recycled bitmap.
            return sk.Encode(stream, skFormat, quality);
        }

        /// <summary>The colour at (x, y), unpremultiplied ARGB.</summary>
        public int GetPixel(int x, int y)
        {
            // This stub makes no check of its own on x, y or recycling. Android's getPixel throws
            // IllegalArgumentException when x or y lies outside the bitmap, and
            // IllegalStateException once the bitmap is recycled.
            return (int)(uint)sk.GetPixel(x, y);
        }

        public void Recycle()
        {
            IsRecycled = true;
            sk.Dispose();
        }
    }

    public class BitmapFactory : Java.Lang.Object
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
            public string OutMimeType { get; set; }
        }

        public static Bitmap DecodeFile(string pathName)
        {
            return DecodeFile(pathName, null);
        }

        /// <summary>As Android (SkAndroidCodec): a JPEG is scaled natively by 2, 4 or 8 where InSampleSize allows,
        /// the rest of the sample size keeps every n-th pixel; null (and -1 sizes) when the file cannot be decoded.</summary>
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (opts != null)
            {
                opts.OutWidth = -1;
                opts.OutHeight = -1;
                opts.OutMimeType = null;
            }
            using (var codec = File.Exists(pathName) ? SKCodec.Create(pathName) : null)
            {
                if (codec == null)
                {
                    return null;
                }
                int sample = Math.Max(1, opts?.InSampleSize ?? 1);
                var size = codec.Info.Size;
                int rest = sample;
                if (codec.EncodedFormat == SKEncodedImageFormat.Jpeg)
                {
                    foreach (int native in new[] { 8, 4, 2 })
                    {
                        if (sample % native == 0)
                        {
                            size = codec.GetScaledDimensions(1f / native);
                            rest = sample / native;
                            break;
                        }
                    }
                }
                int width = rest == 1 ? size.Width : rest > size.Width ? 1 : size.Width / rest;
                int height = rest == 1 ? size.Height : rest > size.Height ? 1 : size.Height / rest;
                if (opts != null)
                {
                    opts.OutWidth = width;
                    opts.OutHeight = height;
                    // The MIME type is the lower-cased SkiaSharp format name. For JPEG, PNG and
                    // WebP this matches Android. Some other formats differ: an Ico file gives
                    // "image/ico" here, where Android reports "image/x-ico", and Wbmp gives
                    // "image/wbmp", where Android reports "image/vnd.wap.wbmp".
                    opts.OutMimeType = "image/" + codec.EncodedFormat.ToString().ToLowerInvariant();
                    if (opts.InJustDecodeBounds)
                    {
                        return null;
                    }
                }
                var full = Bitmap.Allocate(size.Width, size.Height);
                var decoded = codec.GetPixels(full.Info, full.GetPixels());
                if (decoded != SKCodecResult.Success && decoded != SKCodecResult.IncompleteInput)
                {
                    full.Dispose();
                    return null;
                }
                if (rest == 1)
                {
                    return Bitmap.Wrap(full, false);
                }
                var sampled = Bitmap.Allocate(width, height);
                int start = rest / 2;
                for (int j = 0; j < height; j++)
                {
                    for (int i = 0; i < width; i++)
                    {
                        sampled.SetPixel(i, j, full.GetPixel(start + i * rest, start + j * rest));
                    }
                }
                full.Dispose();
                return Bitmap.Wrap(sampled, false);
            }
        }
    }

    /// <summary>Draws into its bitmap with SkiaSharp.</summary>
    public class Canvas : Java.Lang.Object
    {
        internal readonly SKCanvas sk;
        readonly Bitmap bitmap;

        public Canvas(Bitmap bitmap)
        {
            if (!bitmap.IsMutable)
            {
                throw new Java.Lang.IllegalStateException("Immutable bitmap passed to Canvas constructor");
            }
            this.bitmap = bitmap;
            sk = new SKCanvas(bitmap.sk);
        }

        public int Width
        {
            get { return bitmap.Width; }
        }

        public int Height
        {
            get { return bitmap.Height; }
        }

        public int Save()
        {
            return sk.Save();
        }

        public void Restore()
        {
            sk.Restore();
        }

        public void Translate(float dx, float dy)
        {
            sk.Translate(dx, dy);
        }

        public void Rotate(float degrees)
        {
            sk.RotateDegrees(degrees);
        }

        public bool ClipRect(float left, float top, float right, float bottom)
        {
            sk.ClipRect(new SKRect(left, top, right, bottom));
            return !sk.LocalClipBounds.IsEmpty;
        }

        void Draw(Paint paint, Action<SKPaint> draw)
        {
            using (var p = paint.ToSkia())
            {
                draw(p);
            }
        }

        public void DrawPaint(Paint paint)
        {
            Draw(paint, p => sk.DrawPaint(p));
        }

        public void DrawRect(Rect r, Paint paint)
        {
            Draw(paint, p => sk.DrawRect(new SKRect(r.Left, r.Top, r.Right, r.Bottom), p));
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            Draw(paint, p => sk.DrawCircle(cx, cy, radius, p));
        }

        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint)
        {
            Draw(paint, p => sk.DrawRoundRect(rect.ToSkia(), rx, ry, p));
        }

        public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
        {
            Draw(paint, p => sk.DrawArc(oval.ToSkia(), startAngle, sweepAngle, useCenter, p));
        }

        public void DrawPath(Path path, Paint paint)
        {
            Draw(paint, p => sk.DrawPath(path.sk, p));
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            using (var font = new SKFont(SKTypeface.Default, paint.TextSize))
            {
                var align = paint.TextAlign == Paint.Align.Center ? SKTextAlign.Center : paint.TextAlign == Paint.Align.Right ? SKTextAlign.Right : SKTextAlign.Left;
                Draw(paint, p => sk.DrawText(text, x, y, align, font, p));
            }
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        public Rect Bounds { get; } = new Rect();

        public void SetBounds(int left, int top, int right, int bottom)
        {
            // This stub only copies the four values into Bounds. Android's setBounds, when the
            // bounds change, also invalidates the drawable and calls onBoundsChange, and nothing
            // here gives subclasses such a notice.
            Bounds.Set(left, top, right, bottom);
        }

        public abstract void Draw(Canvas canvas);
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override void Draw(Canvas canvas)
        {
            canvas.DrawRect(Bounds, new Paint { Color = Color });
        }
    }
}
