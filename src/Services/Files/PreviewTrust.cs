/*
 * Classifies a file's signature trust state through WinVerifyTrust in wintrust.dll. Check first
 * verifies an embedded signature through VerifyEmbedded. Only the three TRUST_E_ codes below fall
 * through to VerifyCatalog, which hashes the file, finds a system catalog holding that hash and
 * verifies the file as a member of that catalog. Both paths copy a WINTRUST_DATA block into
 * unmanaged memory and call WinVerifyTrust twice: once to verify, then again with the returned
 * state handle to close it. Native memory and handles are freed in finally blocks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services.Files;

internal static class PreviewTrust
{
    /// <summary>
    /// Action identifiers passed to WinVerifyTrust. DriverActionVerify is used only as a second try
    /// for catalog members. GenericVerifyV2 is used for every other verify call and for every
    /// closing call.
    /// </summary>
    private static readonly System.Guid GenericVerifyV2 = new System.Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly System.Guid DriverActionVerify = new System.Guid("F750E6C3-38EE-11d1-85E5-00C04FC295EE");

    /// <summary>
    /// HRESULTs compared in Check. Any of them means the embedded check found nothing usable, so
    /// Check moves on to the catalog lookup instead of returning Invalid.
    /// </summary>
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);

    /// <summary>
    /// Result of Check: Embedded or Catalog on success, Invalid when the embedded check returns any
    /// other failure, None when neither path verifies, and Unknown when an exception reaches Check.
    /// </summary>
    internal enum TrustKind
    {
        Embedded,
        Catalog,
        Invalid,
        None,
        Unknown
    }

    /// <summary>
    /// Strings are marshaled as Unicode. StructureToPtr makes a native copy of pcwszFilePath, which
    /// is why VerifyEmbedded calls DestroyStructure before it frees the block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// All three string members become native allocations when marshaled, and DestroyStructure in
    /// VerifyCatalog releases them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public string pcwszCatalogFilePath;
        public string pcwszMemberTag;
        public string pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    /// <summary>
    /// cbStruct must hold the marshaled size before CryptCATCatalogInfoFromContext fills the
    /// struct. wszCatalogFile is an inline 260-character buffer, not a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    /// <summary>
    /// Field order and widths must match the native layout. The struct is copied into the block
    /// handed to WinVerifyTrust and read back afterwards to pick up hWVTStateData.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pUnion;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] System.Guid action, nint data);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out nint hCatAdmin, nint pgSubsystem, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseContext", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminCalcHashFromFileHandle", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(nint hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminEnumCatalogFromHash", SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, ref nint phPrevCatInfo);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATCatalogInfoFromContext", SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseCatalogContext", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint dwFlags);

    /// <summary>
    /// Exceptions from either step become Unknown. VerifyCatalog swallows its own exceptions only
    /// after it has acquired the admin context, so failures before that point, such as in loading
    /// wintrust.dll, come out here.
    /// </summary>
    public static TrustKind Check(string path)
    {
        try
        {
            int hr = VerifyEmbedded(path);
            if (hr == 0) return TrustKind.Embedded;
            // Example: TRUST_E_NOSIGNATURE falls through to the catalog path. Any other nonzero
            // code ends as Invalid without consulting catalogs.
            if (hr != TRUST_E_NOSIGNATURE && hr != TRUST_E_SUBJECT_FORM_UNKNOWN && hr != TRUST_E_PROVIDER_UNKNOWN)
                return TrustKind.Invalid;
            return VerifyCatalog(path) ? TrustKind.Catalog : TrustKind.None;
        }
        catch
        {
            return TrustKind.Unknown;
        }
    }

    private static int VerifyEmbedded(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };

        // Both blocks are allocated before the try so that the finally can free them. fileInfoPtr
        // must stay alive until the closing call, because data.pUnion points into it.
        nint fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        nint dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());

        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // dwUnionChoice selects what pUnion refers to, here the file-info block. The
            // dwStateAction value 1 here and 2 below pair the verify call with its closing call.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,
                pUnion = fileInfoPtr,
                dwStateAction = 1,
                dwProvFlags = 0x00001000
            };

            Marshal.StructureToPtr(data, dataPtr, false);

            int hr = WinVerifyTrust((nint)(-1), GenericVerifyV2, dataPtr);

            // Reads the block back so that hWVTStateData written by the verify call is kept for
            // the closing call. That call's result is ignored, so hr still holds the verification
            // outcome.
            data = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
            data.dwStateAction = 2;
            Marshal.StructureToPtr(data, dataPtr, true);
            WinVerifyTrust((nint)(-1), GenericVerifyV2, dataPtr);

            return hr;
        }
        finally
        {
            // Frees the native string that StructureToPtr made for pcwszFilePath; FreeHGlobal
            // alone would leak it.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(dataPtr);
        }
    }

    private static bool VerifyCatalog(string path)
    {
        // If the admin context can't be acquired there is nothing to release, so this returns
        // before the try/finally.
        if (!CryptCATAdminAcquireContext(out nint hCatAdmin, nint.Zero, 0)) return false;

        nint catInfoHandle = nint.Zero;
        try
        {
            byte[] fileHash;
            // Opened with shared read, write and delete so that files held open by other processes
            // can still be hashed. The raw handle is used only inside this using block.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                           FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                nint h = fs.SafeFileHandle.DangerousGetHandle();
                uint cb = 0;
                // The first call, with cb = 0 and no buffer, only reports the hash length. Lengths
                // of 0 or over 256 bytes are rejected before the buffer is allocated and filled by
                // the second call.
                CryptCATAdminCalcHashFromFileHandle(h, ref cb, null!, 0);
                if (cb == 0 || cb > 256) return false;

                fileHash = new byte[cb];
                if (!CryptCATAdminCalcHashFromFileHandle(h, ref cb, fileHash, 0)) return false;
            }

            nint prev = nint.Zero;
            // Only the first catalog returned for the hash is checked, since no further
            // enumeration with prev follows. A zero handle means no catalog contains the file's
            // hash.
            catInfoHandle = CryptCATAdminEnumCatalogFromHash(hCatAdmin, fileHash, (uint)fileHash.Length, 0, ref prev);
            if (catInfoHandle == nint.Zero) return false;

            var cInfo = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
            if (!CryptCATCatalogInfoFromContext(catInfoHandle, ref cInfo, 0)) return false;

            // The member tag is the hash in uppercase hex with no separators; for example, bytes
            // AB 01 give "AB01".
            string tag = BitConverter.ToString(fileHash).Replace("-", "");

            var catData = new WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = cInfo.wszCatalogFile,
                pcwszMemberTag = tag,
                pcwszMemberFilePath = path,
                hCatAdmin = hCatAdmin
            };

            nint catPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
            nint dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());

            try
            {
                Marshal.StructureToPtr(catData, catPtr, false);

                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,
                    fdwRevocationChecks = 0,
                    dwUnionChoice = 2,
                    pUnion = catPtr,
                    dwStateAction = 1,
                    dwProvFlags = 0x00001000
                };

                Marshal.StructureToPtr(data, dataPtr, false);

                // Generic verification runs first. If it fails, the same data block is retried
                // with DriverActionVerify, and success under either action sets hr to 0.
                int hr = WinVerifyTrust((nint)(-1), GenericVerifyV2, dataPtr);

                if (hr != 0)
                {
                    int hr2 = WinVerifyTrust((nint)(-1), DriverActionVerify, dataPtr);
                    if (hr2 == 0) hr = 0;
                }

                data = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
                data.dwStateAction = 2;
                Marshal.StructureToPtr(data, dataPtr, true);
                WinVerifyTrust((nint)(-1), GenericVerifyV2, dataPtr);

                return hr == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(catPtr);
                Marshal.FreeHGlobal(catPtr);
                Marshal.FreeHGlobal(dataPtr);
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            // The catalog context is released through hCatAdmin, so it must go before the admin
            // context itself.
            if (catInfoHandle != nint.Zero)
                CryptCATAdminReleaseCatalogContext(hCatAdmin, catInfoHandle, 0);
            CryptCATAdminReleaseContext(hCatAdmin, 0);
        }
    }
}
