/*
 * The static constructor runs once, on first use, and sets IsInternalMachine: a registry value
 * must equal a fixed number, and the user's domain name is checked only when the registry key is
 * absent.
 */
using System;
using Microsoft.Win32;

namespace talronorShared
{
	public sealed class RegistrySettings
	{
		private const string KEY_Application = @"Software\VirtualStudioManager\Shared";		// Common branch used by all TALRONOR applications in the registry

		private static bool s_isInternalMachine;

		public static bool IsInternalMachine { get { return s_isInternalMachine; } }

		static RegistrySettings()
		{
			bool found = false;

			using ( RegistryKey keyTALRONOR = Registry.LocalMachine.OpenSubKey( KEY_Application ) )
			{
				if ( keyTALRONOR != null )
				{
					s_isInternalMachine = ((int)keyTALRONOR.GetValue( "Internal", 0 ) == 44252);
					found = true;
				}
			}

			// An existing key with a non-matching value leaves the flag false.
			if (!found)
			{
				if (System.Environment.UserDomainName == "EXAMPLE-DOMAIN")
				{
					s_isInternalMachine = true;
				}
			}
		}
	}
}
