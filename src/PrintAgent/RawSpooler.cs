/*
 * Sends a byte buffer to a Windows print queue as one RAW document through the winspool API.
 * SendBytesToPrinter opens the printer, starts a document and a page, and writes all bytes in one
 * call. It then ends the page, the document and the printer handle in reverse order through nested
 * finally blocks. Any step that fails returns false, with the Win32 error text built by Fail.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dorvovia.PrintAgent;

/// <summary>
/// Invio RAW a una coda di stampa Windows (winspool.drv): i byte arrivano al driver così come sono,
/// datatype "RAW", nessuna conversione. Solo Windows.
/// </summary>
internal static class RawSpooler
{
    /// <summary>
    /// Sequential Unicode layout lets this struct marshal as the level-1 document info that
    /// StartDocPrinterW expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string? pDocName;
        public string? pOutputFile;
        public string? pDatatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, uint level, ref DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, uint cbBuf, out uint pcWritten);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>Invia <paramref name="bytes"/> alla coda <paramref name="queue"/>; false + messaggio (errore Win32) se fallisce.</summary>
    public static bool SendBytesToPrinter(string queue, byte[] bytes, string documentName, out string? error)
    {
        error = null;
        if (!OpenPrinter(queue, out var printer, IntPtr.Zero))
            return Fail($"OpenPrinter \"{queue}\"", out error);
        try
        {
            var doc = new DOC_INFO_1 { pDocName = documentName, pDatatype = "RAW" };
            // StartDocPrinter returns a job id, so zero means failure; level 1 matches the
            // DOC_INFO_1 layout passed by ref.
            if (StartDocPrinter(printer, 1, ref doc) == 0)
                return Fail($"StartDocPrinter \"{queue}\"", out error);
            try
            {
                if (!StartPagePrinter(printer))
                    return Fail($"StartPagePrinter \"{queue}\"", out error);
                try
                {
                    // A short write is not reported as a Win32 failure: it sets error without an
                    // error code, for example "scritti 512 di 1024 byte", and the method returns
                    // false.
                    if (!WritePrinter(printer, bytes, (uint)bytes.Length, out var written))
                        return Fail($"WritePrinter \"{queue}\"", out error);
                    if (written != bytes.Length)
                        error = $"WritePrinter \"{queue}\": scritti {written} di {bytes.Length} byte.";
                    return error is null;
                }
                finally
                {
                    // Cleanup runs from inner to outer, whatever the write result: the page, then
                    // the document, then the printer handle. The return values of these calls are
                    // ignored.
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static bool Fail(string step, out string? error)
    {
        // The code is read at once after the failed call, because a later P/Invoke call, such as
        // the cleanup in the finally blocks, can overwrite the stored last error.
        var code = Marshal.GetLastWin32Error();
        error = $"{step} fallito: errore Win32 {code} ({new Win32Exception(code).Message}).";
        return false;
    }
}
