using System.Runtime.InteropServices;

namespace DeviceSync;

/// <summary>
/// WINTRUST_DATA, as VerifySignature fills it for WinVerifyTrust.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRecordLarge
{
    public uint Size;            // cbStruct
    public nint PolicyCallbackData;
    public nint SipClientData;
    public uint Mask;            // dwUIChoice
    public uint Capacity;        // fdwRevocationChecks
    public uint Length;          // dwUnionChoice
    public nint Pointer;         // pFile: the NativeRecordSmall
    public uint StateAction;
    public nint StateData;
    public nint UrlReference;
    public uint Stride;          // dwProvFlags
    public uint UiContext;
    public nint SignatureSettings;
}

/// <summary>
/// WINTRUST_FILE_INFO: the file that NativeRecordLarge points at.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRecordSmall
{
    public uint Size;            // cbStruct
    public nint Handle;          // pcwszFilePath
    public nint File;            // hFile
    public nint KnownSubject;    // pgKnownSubject
}
