/*
 * Loads a native library from a path and calls its exports by name through Cdecl delegates that
 * are built on each call. The Supports properties and IsValidPassword check whether an export
 * exists before relying on it. GetKey and GetKeyWithPassword pass the seed together with a
 * 255-byte key buffer and its length by reference. KeyOrThrow then either turns a nonzero result
 * into an exception or shortens the buffer to the length the library wrote back.
 */
using System;
using System.Runtime.InteropServices;

namespace Obtanix.Xcp
{
    /// <summary>
    /// The device maker's native seed &amp; key library named by the SID. The standard XCP export
    /// computes a key from a seed; a library may also compute a key from a level and password and
    /// check a password.
    /// </summary>
    public class ExternalSeedKeyLibrary
    {
        /// <summary>
        /// 255 is the largest length a byte can carry, so the buffer fits any key length the
        /// library can report.
        /// </summary>
        private const int MaxKeyLength = 255;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ComputeKeyFromSeed(byte privilege, byte seedLength, byte[] seed, ref byte keyLength, byte[] key);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ComputeKeyFromSeedWithPassword(byte level, [MarshalAs(UnmanagedType.LPStr)] string password,
            byte privilege, byte seedLength, byte[] seed, ref byte keyLength, byte[] key);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int IsValidPasswordFunction([MarshalAs(UnmanagedType.LPStr)] string password);

        private readonly IntPtr _library;

        public ExternalSeedKeyLibrary(string dllPath)
        {
            _library = NativeLibrary.Load(dllPath);
        }

        public bool SupportsStandardXcpGetKey
        {
            get { return HasExport("XCP_ComputeKeyFromSeed"); }
        }

        public bool SupportsXcpGetKeyWithPassword
        {
            get { return HasExport("XCP_ComputeKeyFromSeedWithPassword"); }
        }

        public byte[] GetKey(byte resource, byte[] seed)
        {
            var key = new byte[MaxKeyLength];
            byte keyLength = MaxKeyLength;
            // The seed length is cast to a byte, so a 300-byte seed would be passed with a length
            // of 44; keyLength goes in as the buffer size and comes back as the number of key
            // bytes written.
            var result = GetExport<ComputeKeyFromSeed>("XCP_ComputeKeyFromSeed")(resource, (byte)seed.Length, seed, ref keyLength, key);
            return KeyOrThrow(result, key, keyLength);
        }

        public byte[] GetKeyWithPassword(byte level, string password, byte resource, byte[] seed)
        {
            var key = new byte[MaxKeyLength];
            byte keyLength = MaxKeyLength;
            var result = GetExport<ComputeKeyFromSeedWithPassword>("XCP_ComputeKeyFromSeedWithPassword")(
                level, password, resource, (byte)seed.Length, seed, ref keyLength, key);
            return KeyOrThrow(result, key, keyLength);
        }

        /// <summary>
        /// A library that cannot check passwords takes none.
        /// </summary>
        public bool IsValidPassword(string password)
        {
            // Because of the short-circuit, a library without this export gives false without
            // calling GetExport, which would throw.
            return HasExport("XCP_IsValidPassword") && GetExport<IsValidPasswordFunction>("XCP_IsValidPassword")(password) != 0;
        }

        private bool HasExport(string name)
        {
            IntPtr address;
            return NativeLibrary.TryGetExport(_library, name, out address);
        }

        private T GetExport<T>(string name)
        {
            // NativeLibrary.GetExport throws when the export is missing, so calling GetKey on a
            // library without it fails here rather than returning a key.
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));
        }

        private static byte[] KeyOrThrow(int result, byte[] key, byte keyLength)
        {
            // The libraries return 0 on success and an error code otherwise.
            if (result != 0)
            {
                throw new InvalidOperationException("Seed-Key library returned error " + result);
            }
            // Example: if the library sets keyLength to 4, only the first 4 bytes of the 255-byte
            // buffer are returned.
            Array.Resize(ref key, keyLength);
            return key;
        }
    }
}
