using System.Resources;
using System.Reflection;

namespace melriFen
{
	/// <summary>
	/// Class to access embedded resources
	/// </summary>
	internal sealed class Resources
	{
		/// <summary>
		/// The resource name must match the embedded resource's namespace and file name or every
		/// lookup fails with MissingManifestResourceException.
		/// </summary>
		private static System.Resources.ResourceManager s_resourceManager = new System.Resources.ResourceManager( "melriFen.melriFen", Assembly.GetExecutingAssembly() );
		private static Strings s_strings = new Strings();
		private static Images s_images = new Images();

		// Static
		public static System.Resources.ResourceManager ResourceManager { get { return s_resourceManager; } }

		// Strings;
		public static Strings Strings { get { return s_strings; } }

		// Images
		public static Images Images { get { return s_images; } }
	}

	/// <summary>
	/// Holds all of the string tables contained in our resources
	/// </summary>
	internal sealed class Strings
	{
		/// <summary>
		/// GetString returns null for an unknown name.
		/// </summary>
		public string this[string resourceName] { get { return Resources.ResourceManager.GetString( resourceName ); } }
	}

	/// <summary>
	/// Holds all of the image tables contained in our resources
	/// </summary>
	internal sealed class Images
	{
		/// <summary>
		/// Returns null both for a missing resource and for one that is not an Image.
		/// </summary>
		public System.Drawing.Image this[string resourceName] { get { return Resources.ResourceManager.GetObject(resourceName) as System.Drawing.Image; }}
	}
}
