/*
 * Turns the Android default locale into a .NET CultureInfo by swapping underscores for hyphens,
 * and falls back to en-GB when .NET rejects that name.
 */
using System;
using System.Globalization;
using Java.Util;
using SceneSet.PlatformHelpers;

[assembly: Xamarin.Forms.Dependency(typeof(SceneSet.Droid.Localize))]
namespace SceneSet.Droid
{
	public class Localize : ILocalize
	{
		public CultureInfo GetCurrentCultureInfo()
		{
			var netLanguage = Locale.Default.ToString().Replace("_", "-");

			try
			{
				return new CultureInfo(netLanguage);
			}
			catch (Exception)
			{
				// default
			}

			return new CultureInfo("en-GB"); // default
		}      
	}
}
