using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace briveRio.Utils
{
	internal static class Helper
	{
		/// <summary>
		/// Returns the first visual child of the given type, searched depth first
		/// </summary>
		public static T GetVisualChild<T>(DependencyObject dep) where T : class
		{
			// A null root or no match returns null.
			if (dep != null)
			{
				int count = VisualTreeHelper.GetChildrenCount(dep);
				for (int i = 0; i < count; i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(dep, i);

					T result = child as T;
					if (result != null)
					{
						return result;
					}

					// Depth first: a whole child subtree is searched before the next sibling.
					T descendant = GetVisualChild<T>(child);
					if (descendant != null)
					{
						return descendant;
					}
				}
			}
			return default(T);
		}


		/// <summary>
		/// Replaces characters that are not allowed in file names by blanks
		/// </summary>
		public static string CreateValidFilename(string filename)
		{
			string result = filename;
			foreach (char invalid in Path.GetInvalidFileNameChars())
			{
				if (result.Contains(invalid))
				{
					// E.g. "a/b:c" becomes "a b c"; the result keeps its length.
					result = result.Replace(invalid, ' ');
				}
			}
			return result;
		}
	}
}
