/*
 * Runs a console host that starts a HandoutsController, reads commands from standard input and
 * turns each command into a controller call. When input ends or "quit" is typed, it stops the
 * controller. Each command runs inside a try block, so a failing call prints its error and the
 * loop keeps reading. Start must come before any command and Stop runs once after the loop.
 */
using System;
using System.Linq;
using Ralvirix.Telnezo.Common.DLNA;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;

namespace HandoutsHost
{
    /// <summary>
    /// Example host: plays the print connector's part, starting the Handouts controller and handing it
    /// typed commands.
    /// </summary>
    class Program
    {
        /// <summary>
        /// A single-threaded apartment is needed by Windows Forms windows, such as the one the
        /// config command opens.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Under Mono, HttpWebRequest completes on the window thread's synchronization context,
            // which the plug-in's synchronous web calls from its windows would block for good.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;

            var controller = new HandoutsController();
            controller.Start();
            Console.WriteLine("Handouts started. Commands: list, add, config, quit");

            string line;
            // The loop ends on end of input, where Prompt returns null, or on "quit". Any other
            // unknown word matches no case and is ignored.
            while ((line = Prompt("> ")) != null && line.Trim() != "quit")
            {
                try
                {
                    switch (line.Trim())
                    {
                        case "list":
                            var destinations = controller.GetDestinationList();
                            // A null list is reported as the publisher id not being set yet. An
                            // empty list prints nothing.
                            if (destinations == null)
                            {
                                Console.WriteLine("No publisher id yet: open config and click the QR link.");
                                break;
                            }
                            destinations.ForEach(d => Console.WriteLine("{0}: {1} ({2})", d.DestinationId, d.DestinationName, d.DestinationDeviceId));
                            break;

                        case "add":
                            var contents = new HandoutsContents() { OtherData = new HandoutsJobData() };
                            contents.DocumentFilePath = Prompt("PDF file: ");
                            // Empty entries are dropped, so "a.jpg;;b.jpg" gives two thumbnails.
                            // If input ends here, Split on null throws and the general handler
                            // reports it.
                            contents.Thumbnails = Prompt("Thumbnail JPEGs (separated by ;): ").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            // The page count is taken from the thumbnail count: two thumbnails
                            // give NumberOfPages 2.
                            contents.NumberOfPages = (uint)contents.Thumbnails.Length;
                            contents.OtherData.JobName = Prompt("Job name: ");
                            contents.OtherData.PrintDate = Prompt("Print date (yyyy/MM/dd): ");
                            contents.OtherData.PrintTime = Prompt("Print time (HH:mm:ss): ");
                            contents.OtherData.ApplicationName = Prompt("Application: ");
                            contents.OtherData.HostMachineName = Prompt("Machine: ");
                            contents.OtherData.PrintUserName = Prompt("User: ");
                            // uint.Parse allows surrounding spaces by default, so "3, 5" gives {3,
                            // 5}. A non-number throws FormatException before AddDocument is
                            // reached, so nothing is added.
                            contents.Destinations = Prompt("Destination ids (separated by ,): ")
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray();

                            var result = controller.AddDocument(contents);
                            // An empty or null Message counts as success. Any other text is shown
                            // as returned.
                            Console.WriteLine(string.IsNullOrEmpty(result.Message) ? "Document added." : result.Message);
                            break;

                        case "config":
                            controller.ShowConfigurationWindow();
                            break;
                    }
                }
                catch (HandoutsException e)
                {
                    // A failed call is reported and the host goes on serving, as the connector does.
                    Console.WriteLine("Error {0:X}: {1}", e.HandoutsErrorCode, e.Message);
                }
                catch (Exception e)
                {
                    // This catches everything else, such as FormatException from the destination
                    // ids.
                    Console.WriteLine("Error: {0}", e.Message);
                }
            }

            controller.Stop();
            Console.WriteLine("Handouts stopped.");
        }

        /// <summary>
        /// Writes the prompt and reads one line; null at the end of input.
        /// </summary>
        static string Prompt(string text)
        {
            Console.Write(text);
            var line = Console.ReadLine();
            // Trimming removes surrounding spaces from commands and answers. Null is passed on
            // unchanged so callers can detect end of input.
            return line == null ? null : line.Trim();
        }
    }
}
