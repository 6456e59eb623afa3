/*
 * Keeps one login token in session.dat under the launcher data folder. Save turns the token into
 * UTF-8 bytes, encrypts them and writes the file. Load reads the file, decrypts it and decodes it.
 * Clear deletes the file. Protect and Unprotect both go through Crypt, which makes the crypt32
 * calls and handles the native memory. Every failure is swallowed: Load returns null, and Save and
 * Clear do nothing.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace PribeVo.Core;

/// <summary>
/// Remembers your login on this PC only. The session token is encrypted with
/// the Windows account's own key (DPAPI), so the file on disk is useless if
/// copied to another machine or another user.
/// </summary>
public static class Session
{
    /// <summary>
    /// This flag makes the DPAPI call fail rather than show any prompt.
    /// </summary>
    const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr hMem);

    static string FilePath => Path.Combine(Paths.Data, "session.dat");

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[]? data = Unprotect(File.ReadAllBytes(FilePath));
            // A file that won't decrypt gives null here, so it counts as no saved login.
            return data is null ? null : Encoding.UTF8.GetString(data);
        }
        catch { return null; }
    }

    public static void Save(string token)
    {
        try
        {
            Directory.CreateDirectory(Paths.Data);
            File.WriteAllBytes(FilePath, Protect(Encoding.UTF8.GetBytes(token)));
        }
        catch { }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }

    /// <summary>
    /// If encryption fails, Crypt returns null and WriteAllBytes throws inside Save's try, so no
    /// file is written.
    /// </summary>
    static byte[] Protect(byte[] data) => Crypt(data, protect: true)!;
    static byte[]? Unprotect(byte[] data) => Crypt(data, protect: false);

    static byte[]? Crypt(byte[] data, bool protect)
    {
        // DPAPI reads its input from a raw pointer, so the bytes are copied into unmanaged memory
        // first.
        var inBlob = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        var outBlob = new DATA_BLOB();
        try
        {
            Marshal.Copy(data, 0, inBlob.pbData, data.Length);
            bool ok = protect
                ? CryptProtectData(ref inBlob, "TELTATRA Launcher", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);
            if (!ok) return null;
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            // DPAPI allocates the output buffer, so LocalFree releases it. The pointer stays Zero
            // when nothing was allocated.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}
