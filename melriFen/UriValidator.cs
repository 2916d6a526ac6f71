using System.Text.RegularExpressions;

namespace melriFen
{
	/// <summary>
	/// Provides convenience methods for doing common validation of user
	/// input.  The methods/regular expressions have been centralized so that
	/// we can ensure that expressions are not copied from place to place, and
	/// allow all callers to take advantage of any future upgrades.
	/// </summary>
	internal sealed class UriValidator
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public UriValidator()
		{
		}

		/// <summary>
		/// Verify that the user's input starts with a supported URI scheme
		/// (file, http, https, ftp or none) followed by "://" and a word character.
		/// </summary>
		public static bool IsUri(string scheme)
		{
			// Throws if scheme is null.
			return s_validator.IsMatch(scheme);
		}

		/// <summary>
		/// The expression matching the start of a URI: an optional scheme,
		/// the "://" separator, a word character and an optional port digit.
		/// </summary>
		private static readonly string s_expression = @"^(file|http|https|ftp|)://\w(:\d)?";

		/// <summary>
		/// Our regular expression object which we use to match against
		/// user input.
		/// </summary>
		private static Regex s_validator = new Regex(s_expression, RegexOptions.IgnoreCase|RegexOptions.Compiled);
	}
}
