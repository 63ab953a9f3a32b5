/*
 * Data received with a print job: file locations, destinations, page count and thumbnails, with
 * the job's descriptive fields in HandoutsJobData.
 */
namespace Ralvirix.Telnezo.Common.DLNA
{
	public class HandoutsContents
	{
		public string TemporaryPath { get; set; }
		public string FileName { get; set; }
		public uint[] Destinations { get; set; }
		public uint NumberOfPages { get; set; }
		public string JobData { get; set; }

		public string DocumentFilePath { get; set; }
		public string[] Thumbnails { get; set; }
		/// <summary>
		/// PrintDocumentEntity reads the name, machine, user and application details from here, so
		/// this must be set before an entity is built.
		/// </summary>
		public HandoutsJobData OtherData { get; set; }
	}

	public class HandoutsJobData
	{
		public string TrackId { get; set; }
		public string JobName { get; set; }
		public string PrintDate { get; set; }
		public string PrintTime { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationDescription { get; set; }
		public string ApplicationVersion { get; set; }
		public string PrinterIconName { get; set; }
		public string HostMachineName { get; set; }
		public string PrintUserName { get; set; }
		public string DriverProductVersion { get; set; }
	}
}
