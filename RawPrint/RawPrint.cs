/*
 * Runs as a line-by-line request loop: each non-blank input line is parsed as JSON, its base64
 * payload is decoded and handed to Send, and exactly one JSON answer line is written back before
 * the next line is read. Send walks the spooler calls in a fixed order (open printer, start
 * document, start page, write, end page, end document, close), and nested finally blocks undo only
 * the steps that succeeded. Failures travel as message strings, not exceptions: Send returns them,
 * and Main turns any thrown exception into the same kind of message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace ObtaRa
{
    // Raw printing through the Windows spooler.
    //
    // Passes bytes straight to the spooler with the "RAW" data type, so the
    // printer receives the exact byte sequence it was handed.
    //
    // Kept alive over stdin/stdout JSON lines: each request line carries
    // "id", "printer", base64 "data" and an optional "doc" name; each answer
    // line carries "id", "ok" and, on failure, "error". A "quit" line ends it.
    internal static class RawPrint
    {
        /// <summary>
        /// The Unicode sequential layout and field order must match the level-1 document info
        /// structure passed to StartDocPrinter. pOutputFile is never set, so it marshals as a null
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOCINFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        /// <summary>
        /// Every import sets SetLastError, so Marshal.GetLastWin32Error reports the code from that
        /// call.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int StartDocPrinter(IntPtr handle, int level, [In] DOCINFO docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);

        // Returns null on success, a plain-English reason on failure.
        static string Send(string printer, byte[] bytes, string docName)
        {
            IntPtr handle;
            // Returning here, outside the try, means ClosePrinter is never called on a handle that
            // was not opened.
            if (!OpenPrinter(printer, out handle, IntPtr.Zero))
            {
                return "Cannot open printer \"" + printer + "\" (Windows error "
                    + Marshal.GetLastWin32Error() + ").";
            }
            // Starts at zero so the outer finally frees memory only if it was actually allocated.
            IntPtr buffer = IntPtr.Zero;
            try
            {
                var doc = new DOCINFO();
                doc.pDocName = string.IsNullOrEmpty(docName) ? "ObtaRa" : docName;
                doc.pDataType = "RAW";
                // Level 1 matches the DOCINFO layout, and 0 signals failure; this return skips
                // EndDocPrinter because no document was started, but the printer is still closed.
                if (StartDocPrinter(handle, 1, doc) == 0)
                {
                    return "The printer refused the job (Windows error "
                        + Marshal.GetLastWin32Error() + ").";
                }
                try
                {
                    // If the page is refused, the inner finally still ends the started document.
                    if (!StartPagePrinter(handle))
                    {
                        return "The printer refused the page (Windows error "
                            + Marshal.GetLastWin32Error() + ").";
                    }
                    // WritePrinter takes a raw pointer, so the bytes are copied into unmanaged
                    // memory first.
                    buffer = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    int written;
                    bool ok = WritePrinter(handle, buffer, bytes.Length, out written);
                    // Read before EndPagePrinter, which would replace the write's error code.
                    int error = Marshal.GetLastWin32Error();
                    EndPagePrinter(handle);
                    // A short write counts as failure even when ok is true: 60 of 100 bytes yields
                    // "Only 60 of 100 bytes reached the printer".
                    if (!ok || written != bytes.Length)
                    {
                        return "Only " + written + " of " + bytes.Length
                            + " bytes reached the printer (Windows error "
                            + error + ").";
                    }
                }
                finally
                {
                    EndDocPrinter(handle);
                }
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeCoTaskMem(buffer);
                ClosePrinter(handle);
            }
        }

        static int Main()
        {
            var json = new JavaScriptSerializer();
            // The limit is 16 MiB of JSON text; because base64 uses 4 characters per 3 bytes,
            // print data somewhat under 12 MiB fits.
            json.MaxJsonLength = 16 * 1024 * 1024;
            // No byte-order mark, so the first answer line starts with plain JSON; AutoFlush
            // pushes each answer out while the caller waits.
            var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            writer.AutoFlush = true;

            string line;
            var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // The loop ends at end of input or on "quit", and blank lines get no answer.
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") break;
                // Declared outside the try so a request that fails after its id was read still
                // echoes that id; if deserializing throws, id stays null.
                object id = null;
                string error;
                try
                {
                    var request = json.Deserialize<Dictionary<string, object>>(line);
                    object printer, data, doc;
                    request.TryGetValue("id", out id);
                    request.TryGetValue("printer", out printer);
                    request.TryGetValue("data", out data);
                    request.TryGetValue("doc", out doc);
                    if (printer == null || data == null)
                    {
                        error = "Missing printer or data.";
                    }
                    else
                    {
                        // Bad base64 makes FromBase64String throw, which the catch below turns
                        // into an error answer.
                        error = Send(Convert.ToString(printer),
                            Convert.FromBase64String(Convert.ToString(data)),
                            doc == null ? null : Convert.ToString(doc));
                    }
                }
                catch (Exception e)
                {
                    // The exception message becomes the error and the loop goes on with the next
                    // line.
                    error = e.Message;
                }
                var response = new Dictionary<string, object>();
                response["id"] = id;
                response["ok"] = error == null;
                if (error != null) response["error"] = error;
                writer.WriteLine(json.Serialize(response));
            }
            // Returns 0 whatever the individual jobs did.
            return 0;
        }
    }
}
