using System.Runtime.InteropServices;

namespace DeviceSync;

/// <summary>
/// WINTRUST_DATA, as VerifySignature fills it for WinVerifyTrust.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustData
{
    public uint StructSize;      // cbStruct
    public nint PolicyCallbackData;
    public nint SipClientData;
    public uint UIChoice;        // dwUIChoice
    public uint RevocationChecks; // fdwRevocationChecks
    public uint UnionChoice;     // dwUnionChoice
    public nint FileInfo;        // pFile: the WinTrustFileInfo
    public uint StateAction;
    public nint StateData;
    public nint UrlReference;
    public uint ProvFlags;       // dwProvFlags
    public uint UiContext;
    public nint SignatureSettings;
}

/// <summary>
/// WINTRUST_FILE_INFO: the file that WinTrustData points at.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustFileInfo
{
    public uint StructSize;      // cbStruct
    public nint FilePath;        // pcwszFilePath
    public nint FileHandle;      // hFile
    public nint KnownSubject;    // pgKnownSubject
}
