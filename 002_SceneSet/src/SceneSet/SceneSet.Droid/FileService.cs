/*
 * Implements the shared file-service interface for Android and registers it with Xamarin.Forms'
 * DependencyService through the assembly attribute below. Almost every path is resolved by
 * combining a file name with GetDocPath, the app-data folder. The one exception is ResizeImage's
 * source file, which is used exactly as given. Every public operation except GetDocPath catches
 * all exceptions and returns an empty string, false or an empty array, or does nothing, so callers
 * cannot tell a failure from a missing file. The image methods build a bitmap and write it into
 * the same folder, choosing PNG or JPEG by the target name.
 */
using System;
using System.IO;

[assembly: Xamarin.Forms.Dependency(typeof(SceneSet.Droid.FileService))]
namespace SceneSet.Droid
{
    class FileService : PlatformHelpers.IFileService
    {
        public string GetDocPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Moves the two settings files and the themes file from the MyDocuments folder into
        /// GetDocPath, each in its own try block so one failure does not stop the others.
        /// </summary>
        public void MigrateSettings()
        {
            string OldFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string NewFilePath = GetDocPath();

            // Move main Settings files back to Android/Data folder

            string OldFilename = Path.Combine(OldFilePath, "SceneSetSettings.json");
            string NewFilename = Path.Combine(NewFilePath, "SceneSetSettings.json");
            if (File.Exists(OldFilename))
            {
                try
                {
                    // File.Move throws if the destination already exists; the exception is
                    // swallowed and the old file stays where it is.
                    File.Move(OldFilename, NewFilename);
                    File.Delete(OldFilename);
                }
                catch (Exception)
                {
                }
            }

            OldFilename = Path.Combine(OldFilePath, "SceneSetSettings_bak.json");
            NewFilename = Path.Combine(NewFilePath, "SceneSetSettings_bak.json");
            if (File.Exists(OldFilename))
            {
                try
                {
                    File.Move(OldFilename, NewFilename);
                    File.Delete(OldFilename);
                }
                catch (Exception)
                {
                }
            }

            OldFilename = Path.Combine(OldFilePath, "SceneSetThemes.json");
            NewFilename = Path.Combine(NewFilePath, "SceneSetThemes.json");
            if (File.Exists(OldFilename))
            {
                try
                {
                    File.Move(OldFilename, NewFilename);
                    File.Delete(OldFilename);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Creates or overwrites the file in the data folder; any failure, such as a bad name, is
        /// silently dropped.
        /// </summary>
        public void SaveText(string filename, string text)
        {
            try
            {
                string path = GetDocPath();
                string filePath = Path.Combine(path, filename);
                File.WriteAllText(filePath, text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns "" both for a missing file and for a read error, so an empty result cannot be
        /// told apart from an empty file.
        /// </summary>
        public string LoadText(string filename)
        {
            try
            {
                var docFolder = GetDocPath();
                string filePath = Path.Combine(docFolder, filename);
                if (File.Exists(filePath))
                {
                    return File.ReadAllText(filePath);
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        public bool FileExists(string filename)
        {
            try
            {
                var docFolder = GetDocPath();
                string filePath = Path.Combine(docFolder, filename);
                return File.Exists(filePath);
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// The existence check avoids an exception for a missing file; other errors are ignored.
        /// </summary>
        public void DeleteText(string filename)
        {
            try
            {
                var docFolder = GetDocPath();
                string filePath = Path.Combine(docFolder, filename);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Swaps fromFilename into toFilename: afterwards the from file is gone, the to file holds
        /// its contents, and the backup holds what the to file held before.
        /// </summary>
        public void RenameTextFile(string fromFilename, string toFilename, string backupFilename)
        {
            try
            {
                string path = GetDocPath();
                string fromFilePath = Path.Combine(path, fromFilename);
                string toFilePath = Path.Combine(path, toFilename);
                string backupFilePath = Path.Combine(path, backupFilename);
                // Nothing happens when the source file does not exist.
                if (File.Exists(fromFilePath))
                {
                    // File.Replace throws FileNotFoundException when the destination is missing,
                    // so an empty file is created first; on a first save the backup therefore ends
                    // up empty.
                    if (!File.Exists(toFilePath))
                    {
                        File.WriteAllText(toFilePath, "");
                    }
                    if (!File.Exists(backupFilePath))
                    {
                        File.WriteAllText(backupFilePath, "");
                    }
                    File.Replace(fromFilePath, toFilePath, backupFilePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes sourceFile, which is a full path and not combined with the data folder, then
        /// subsamples and rotates it by its EXIF orientation, and writes the result to targetFile
        /// in the data folder.
        /// </summary>
        public void ResizeImage(string sourceFile, string targetFile, float maxWidth, float maxHeight)
        {
            try
            {
                var fileOptions = new Android.Graphics.BitmapFactory.Options
                {
                    InJustDecodeBounds = true
                };
                // With InJustDecodeBounds set, this call only fills OutWidth and OutHeight and
                // allocates no pixels.
                Android.Graphics.BitmapFactory.DecodeFile(sourceFile, fileOptions);

                if (fileOptions.OutHeight > maxHeight || fileOptions.OutWidth > maxWidth)
                {
                    // The sample factor comes from the shorter side. For example, 4000x3000
                    // against 1000x1000 gives (int)(3000/1000) = 3; BitmapFactory rounds this down
                    // to a power of two, 2, giving 2000x1500. Only subsampling is applied, so the
                    // result can stay above the maximums.
                    if (fileOptions.OutWidth > fileOptions.OutHeight)
                    {
                        // A ratio below 1 truncates to 0, which BitmapFactory treats as 1, meaning
                        // no reduction. For example, 1200x800 against 1000x1000 gives 0.8, which
                        // becomes 0.
                        fileOptions.InSampleSize = (int)(fileOptions.OutHeight / maxHeight);
                    }
                    else
                    {
                        fileOptions.InSampleSize = (int)(fileOptions.OutWidth / maxWidth);
                    }
                }
                // Cleared so the second decode returns real pixels, using the sample size chosen
                // above.
                fileOptions.InJustDecodeBounds = false;

                var finalImage = Android.Graphics.BitmapFactory.DecodeFile(sourceFile, fileOptions);

                var matrix = new Android.Graphics.Matrix();
                var exif = new Android.Media.ExifInterface(sourceFile);
                // Images without the tag read as Undefined and are left unrotated.
                var exifOrientation = (Android.Media.Orientation)exif.GetAttributeInt(Android.Media.ExifInterface.TagOrientation, (int)Android.Media.Orientation.Undefined);
                switch (exifOrientation)
                {
                    case Android.Media.Orientation.Rotate180:
                        matrix.PreRotate(180);
                        // CreateBitmap draws the whole image through the matrix into a new bitmap,
                        // and finalImage now refers to that copy.
                        finalImage = Android.Graphics.Bitmap.CreateBitmap(finalImage, 0, 0, finalImage.Width, finalImage.Height, matrix, false);
                        matrix.Dispose();
                        matrix = null;
                        break;
                    case Android.Media.Orientation.Rotate90:
                        matrix.PreRotate(90);
                        finalImage = Android.Graphics.Bitmap.CreateBitmap(finalImage, 0, 0, finalImage.Width, finalImage.Height, matrix, false);
                        matrix.Dispose();
                        matrix = null;
                        break;
                    case Android.Media.Orientation.Rotate270:
                        matrix.PreRotate(270);
                        finalImage = Android.Graphics.Bitmap.CreateBitmap(finalImage, 0, 0, finalImage.Width, finalImage.Height, matrix, false);
                        matrix.Dispose();
                        matrix = null;
                        break;
                    // Mirrored and transposed orientations are written as decoded, with no flip
                    // applied.
                    case Android.Media.Orientation.Undefined:
                    case Android.Media.Orientation.Normal:
                    case Android.Media.Orientation.FlipHorizontal:
                    case Android.Media.Orientation.FlipVertical:
                    case Android.Media.Orientation.Transpose:
                    case Android.Media.Orientation.Transverse:
                        break;
                    // Any orientation value not listed above is rotated by 90 degrees.
                    default:
                        matrix.PreRotate(90);
                        finalImage = Android.Graphics.Bitmap.CreateBitmap(finalImage, 0, 0, finalImage.Width, finalImage.Height, matrix, false);
                        matrix.Dispose();
                        matrix = null;
                        break;
                }
                // File.Create truncates an existing target.
                using (var stream = File.Create(Path.Combine(GetDocPath(), targetFile)))
                {
                    // The check is a plain suffix test, so any name ending in "png" in any case is
                    // written as PNG; everything else is written as JPEG at quality 95.
                    if (targetFile.ToLower().EndsWith("png"))
                    {
                        finalImage.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, stream);
                    }
                    else
                    {
                        finalImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, stream);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills a width by height bitmap with a three-stop linear gradient and writes it to
        /// targetFile in the data folder.
        /// </summary>
        public void CreateGradientImage(double[][] ColourValues, string targetFile, float width, float height)
        {
            try
            {
                // Sizes are truncated to int, and a zero size makes CreateBitmap throw, so no file
                // is written.
                Android.Graphics.Bitmap finalImage = Android.Graphics.Bitmap.CreateBitmap((int)width, (int)height, Android.Graphics.Bitmap.Config.Argb8888);
                Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(finalImage);
                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                // ColourValues needs at least three rows of three components, each expected in
                // 0..1, scaled by 255 and truncated. For example, 0.5 gives 127.
                int[] column =
                {
                        new Android.Graphics.Color(Android.Graphics.Color.Rgb((int)(ColourValues[0][0] * 255), (int)(ColourValues[0][1] * 255), (int)(ColourValues[0][2] * 255))),
                        new Android.Graphics.Color(Android.Graphics.Color.Rgb((int)(ColourValues[1][0] * 255), (int)(ColourValues[1][1] * 255), (int)(ColourValues[1][2] * 255))),
                        new Android.Graphics.Color(Android.Graphics.Color.Rgb((int)(ColourValues[2][0] * 255), (int)(ColourValues[2][1] * 255), (int)(ColourValues[2][2] * 255)))
                    };
                // The gradient runs from the top-right corner (width, 0) to the bottom-left (0,
                // height), with the second colour at the midpoint; Clamp extends the end colours
                // past the line.
                Android.Graphics.LinearGradient shader = new Android.Graphics.LinearGradient(canvas.Width, 0, 0, canvas.Height, column, new float[] { 0.0f, 0.5f, 1.0f }, Android.Graphics.Shader.TileMode.Clamp);
                paint.SetShader(shader);
                paint.SetStyle(Android.Graphics.Paint.Style.Fill);
                // DrawPaint fills the whole canvas with the shader, so no rectangle is needed.
                canvas.DrawPaint(paint);

                using (var stream = File.Create(Path.Combine(GetDocPath(), targetFile)))
                {
                    if (targetFile.ToLower().EndsWith("png"))
                    {
                        finalImage.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, stream);
                    }
                    else
                    {
                        finalImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, stream);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same check as FileExists, for image names.
        /// </summary>
        public bool ImgExists(string imgName)
        {
            try
            {
                string filePath = Path.Combine(GetDocPath(), imgName);
                return File.Exists(filePath);
            }
            catch (Exception)
            {
            }

            return false;
        }

        public void DeleteImg(string imgName)
        {
            try
            {
                string filePath = Path.Combine(GetDocPath(), imgName);
                // File.Delete does not throw when the file is absent, so no existence check is
                // needed here.
                File.Delete(filePath);
            }
            catch (Exception)
            {
            }
        }

        public string[] GetDirContents()
        {
            try
            {
                // Returns full paths, not bare names, of the files directly in the data folder;
                // subfolders are not searched.
                return Directory.GetFiles(GetDocPath());
            }
            catch (Exception)
            {
            }

            return new string[] { };
        }
    }
}
