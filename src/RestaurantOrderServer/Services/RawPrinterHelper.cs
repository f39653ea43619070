using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RestaurantOrderServer.Services;

/// <summary>
/// The Windows print queue (winspool): lists the installed printers and sends bytes as a RAW job,
/// so ESC/POS commands reach the receipt printer untouched.
/// </summary>
public static class RawPrinterHelper
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DocInfo
    {
        public string pDocName = "Receipt";
        public string? pOutputFile;
        public string pDataType = "RAW";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string pPrinterName;
        public string pServerName;
        public uint Attributes;
    }

    private const int PrinterEnumLocal = 2, PrinterEnumConnections = 4;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(IntPtr handle, int level, [In] DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

    /// <summary>The local and connected printers; empty where the print queue cannot be reached.</summary>
    public static List<string> GetInstalledPrinters()
    {
        var list = new List<string>();
        try
        {
            const int flags = PrinterEnumLocal | PrinterEnumConnections;
            EnumPrintersW(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
            if (needed <= 0) return list;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (EnumPrintersW(flags, null, 4, buffer, needed, out _, out var count))
                {
                    var size = Marshal.SizeOf<PrinterInfo4>();
                    for (var i = 0; i < count; i++)
                        list.Add(Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size).pPrinterName);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception)
        {
            // winspool.drv exists only on Windows.
        }
        return list;
    }

    /// <summary>Sends the bytes to the named printer as one RAW job; throws on failure.</summary>
    public static void SendBytesToPrinter(string printerName, byte[] bytes)
    {
        if (!OpenPrinterW(printerName, out var handle, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (StartDocPrinterW(handle, 1, new DocInfo()) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                StartPagePrinter(handle);
                var ok = WritePrinter(handle, bytes, bytes.Length, out var written);
                EndPagePrinter(handle);
                if (!ok || written != bytes.Length) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }
}
