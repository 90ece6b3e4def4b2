// Stand-in for Read64bitRegistryFrom32bitApp.RegistryWOW6432 (registry reader beside src RegHive.cs): reads the Windows registry view asked for; a system without a registry has no key, so null.
using System;
using Microsoft.Win32;

namespace Read64bitRegistryFrom32bitApp
{
	public static class RegistryWOW6432
	{
		public static string GetRegKey64(UIntPtr hive, string key, string value)
		{
			return Get(hive, key, value, true);
		}

		public static string GetRegKey32(UIntPtr hive, string key, string value)
		{
			return Get(hive, key, value, false);
		}

		static string Get(UIntPtr hive, string key, string value, bool wow64)
		{
			if (!OperatingSystem.IsWindows()) return null;
			using (RegistryKey root = RegistryKey.OpenBaseKey((RegistryHive)(int)hive.ToUInt32(), wow64 ? RegistryView.Registry64 : RegistryView.Registry32))
			using (RegistryKey k = root.OpenSubKey(key))
				return k == null ? null : k.GetValue(value) as string;
		}
	}
}
