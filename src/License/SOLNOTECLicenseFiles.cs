/*
 * Licence-file helpers: the driver assembly's version.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{
		/// <summary>
		/// The assembly's version as "A.B.C", or "" where it cannot be read.
		/// </summary>
		public static string driverVersion(Assembly assembly)
		{
			Version version = assembly.GetName().Version;
			if (version == null) return string.Empty;
			return version.Major + "." + version.Minor + "." + Math.Max(0, version.Build);
		}
	}
}
