/*
 * Holds the HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER root-key handles as UIntPtr values for native
 * registry calls.
 */
using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Read64bitRegistryFrom32bitApp
{
    public static class RegHive
    {
        public static System.UIntPtr HKEY_LOCAL_MACHINE = new System.UIntPtr(0x80000002u);
        public static System.UIntPtr HKEY_CURRENT_USER = new System.UIntPtr(0x80000001u);
    }
}
