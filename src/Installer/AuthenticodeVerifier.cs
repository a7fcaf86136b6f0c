/*
 * Decides whether a file on disk is an Authenticode-signed binary from one expected publisher.
 * WinVerifyTrust checks the signature through structures copied into unmanaged memory. Only when
 * it returns zero is the signing certificate read back and its simple name compared, ignoring
 * case, with a fixed publisher name. Any exception during that name check counts as untrusted.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Installer
{
    internal static class AuthenticodeVerifier
    {
        /// <summary>
        /// Action identifier given to WinVerifyTrust to select the verification policy it applies.
        /// </summary>
        private static readonly Guid GenericVerifyV2Action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, IntPtr trustData);

        /// <summary>
        /// Returns true only when both checks pass. WinVerifyTrust must return zero, and the
        /// signer's simple name must match. A nonzero status, or failure to load the certificate
        /// from the file, gives false.
        /// </summary>
        public static bool IsTrustedBradaVikBinary(string filePath)
        {
            if (WinVerifyTrustFile(filePath) != 0)
            {
                return false;
            }

            try
            {
                X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), "BradaVik, LLC", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the file-info structure to unmanaged memory, points a trust-data structure at
        /// that copy, then copies the trust data too. Both go to WinVerifyTrust with no window
        /// handle, and the raw status code is returned unchanged.
        /// </summary>
        private static uint WinVerifyTrustFile(string filePath)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo(filePath);
            IntPtr fileInfoPointer = IntPtr.Zero;
            IntPtr trustDataPointer = IntPtr.Zero;
            try
            {
                fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

                WinTrustData trustData = new WinTrustData(fileInfoPointer);
                trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(trustData, trustDataPointer, false);

                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2Action, trustDataPointer);
            }
            finally
            {
                // Runs in finally so memory is released even when marshalling or the call throws.
                // DestroyStructure frees the unmanaged string StructureToPtr made for the path
                // before FreeHGlobal releases each block.
                if (trustDataPointer != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(trustDataPointer, typeof(WinTrustData));
                    Marshal.FreeHGlobal(trustDataPointer);
                }
                if (fileInfoPointer != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(fileInfoPointer);
                }
            }
        }

        /// <summary>
        /// Marshalled in declaration order, so adding, removing or reordering fields changes the
        /// layout the native call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo
        {
            /// <summary>
            /// Each structure stores its own marshalled size in its first field, computed from the
            /// managed declaration.
            /// </summary>
            public uint StructureSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr FileHandle = IntPtr.Zero;
            public IntPtr KnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string filePath)
            {
                FilePath = filePath;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData
        {
            public uint StructureSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SipClientData = IntPtr.Zero;
            public uint UiChoice = 2;
            public uint RevocationChecks;
            public uint UnionChoice = 1;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData = IntPtr.Zero;
            public IntPtr UrlReference = IntPtr.Zero;
            public uint ProviderFlags;
            public uint UiContext;

            public WinTrustData(IntPtr fileInfo)
            {
                FileInfo = fileInfo;
            }
        }
    }
}
