/*
 * Lists installed printers and prints a file by launching its shell Print verb, which prints to
 * the Windows default printer. PrintFile therefore records the current default, makes the
 * requested printer the default while the job is handed off, and restores the old default in a
 * finally block. The winspool.drv imports supply the printer-connection and default-printer calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;

using System.Runtime.InteropServices;
using System.Diagnostics;

namespace AetherHelperLib
{
    public class PrinterOperations
    {
        [DllImport("winspool.drv", EntryPoint = "AddPrinterConnection")]
        public static extern bool AddPrinterConnection(string pName);

        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinter", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);


        /// <summary>
        /// Printer names are appended to results without clearing it first.
        /// </summary>
        public int GetPrinterList(ref List<string> results)
        {
            try
            {
                foreach(String printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    results.Add(printer);
                }
                return CompanionErrors.ERROR_SUCCESS;
            }
            catch (System.Exception)
            {
                return CompanionErrors.ERROR_UNKNOWN;
            }
        }

        public int PrintFile(string filepath, string printername)
        {
            // An empty printer name also returns ERR_PATH_INVALID, the same code as an empty path.
            if (string.IsNullOrEmpty(filepath) || string.IsNullOrEmpty(printername))
            {
                return CompanionErrors.ERR_PATH_INVALID;
            }

            // A fresh PrintDocument's settings name the current default printer; it is read before
            // any change so the finally block can put it back.
            var settings = new System.Drawing.Printing.PrintDocument();
            string printerOrigin = Convert.ToString(settings.PrinterSettings.PrinterName);
            settings.Dispose();

            Process process = new Process();
            
            try
            {
                
                // The result of AddPrinterConnection is ignored; only a failed SetDefaultPrinter
                // stops the job.
                AddPrinterConnection(printername);
                if (!printerOrigin.Equals(printername))
                {
                    if (!SetDefaultPrinter(printername))
                    {
                        return CompanionErrors.ERROR_UNKNOWN;
                    }
                }

                process.StartInfo.FileName = filepath;
                process.StartInfo.Verb = "Print";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = true;
                
                // Start returns as soon as the handler launches; waiting for it to exit lets it print
                // before the finally block restores the default.
                if (process.Start())
                {
                    // The wait is capped at 60000 ms; a handler still running after that is left
                    // running, and the default is restored anyway.
                    process.WaitForExit(60000);
                }

                return CompanionErrors.ERROR_SUCCESS;
            }
            catch (System.Exception)
            {
                return CompanionErrors.ERROR_UNKNOWN;
            }
            finally
            {
                // Close releases the Process object without ending the handler. The restore runs
                // on every exit path, including the ERROR_UNKNOWN return after a failed switch,
                // and its name comparison is case-sensitive.
                process.Close();
                if (!printerOrigin.Equals(printername))
                {
                    SetDefaultPrinter(printerOrigin);
                }
            }
        }
    }
}
