/*
 * Command-line downloader that fetches a URL into a local file. It uses a transfer operation that
 * it polls until done or, when the third argument is "segmented", a single blocking download call.
 * Exit code 0 means success, 1 a failed transfer and 2 missing arguments.
 */
using System;
using System.Net;
using System.Threading;

namespace Torritix.Asimov.Transfer.Examples
{
    /// <summary>
    /// Downloads one file with the library, as an operation of the application's transfer manager,
    /// or with the segmented downloader when "segmented" follows the local file.
    /// </summary>
    internal class Program
    {
        private const string AppID = "Torritix.Asimov.Download";

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: mono Download.exe <url> <local file> [segmented]");
                return 2;
            }

            // A malformed address makes the Uri constructor throw, so the program ends with an
            // unhandled exception rather than with an exit code.
            var remote = new Uri(args[0]);
            if (args.Length > 2 && args[2] == "segmented")
            {
                // The segmented path reports only a WebExceptionStatus, so its exit code depends
                // on that value alone.
                var status = new HttpWebRequestFileTransferManager().DownLoad(AppID, remote, args[1]);
                Console.WriteLine(status);
                return status == WebExceptionStatus.Success ? 0 : 1;
            }

            // Result blocks until the operation exists, and the progress object prints each report
            // it receives.
            var operation = FileTransferManagerFactory.GetTransferManager(AppID).CreateOperationAsync(remote, args[1], new ConsoleProgress()).Result;
            operation.Start();
            // Polls every 100 ms while the operation is Waiting or Transferring; any other status
            // ends the loop, and only Completed yields exit code 0.
            while (operation.TransferStatus == TransferOperationStatus.Waiting || operation.TransferStatus == TransferOperationStatus.Transferring)
            {
                Thread.Sleep(100);
            }

            Console.WriteLine(operation.Exception == null ? operation.TransferStatus.ToString() : operation.TransferStatus + ": " + operation.Exception.Message);
            return operation.TransferStatus == TransferOperationStatus.Completed ? 0 : 1;
        }

        /// <summary>
        /// Prints each progress report.
        /// </summary>
        private class ConsoleProgress : IProgress<IFileTransferOperation>
        {
            public void Report(IFileTransferOperation value)
            {
                Console.WriteLine("{0} {1}/{2}", value.TransferStatus, value.BytesTransferred, value.TotalBytesToTransfer);
            }
        }
    }
}
