/*
 * Adds a string extension for non-null, non-empty checks.
 */
namespace briveRio.Utils
{
	internal static class StringExtensions
	{
		/// <summary>
		/// Whitespace-only strings such as " " still return true.
		/// </summary>
		public static bool IsVisible(this string value) { return (value != null) && (value.Length > 0);}
	}
}
