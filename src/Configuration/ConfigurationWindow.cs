/*
 * Lists the registered destination devices in a checkable list and lets the user check, uncheck,
 * refresh, delete them and open the publisher QR code. Device data comes from the
 * NotificationManager singleton, and deletions go through RelatedDeviceManagerService using the
 * publisher id stored in HandoutsConfig. Each worker method turns a WebAPIException into a
 * HandoutsException with the network-error code and message, and any other exception into one with
 * the unknown-error code. The event handlers catch that HandoutsException, log it and show its
 * message, so no exception leaves the form's event handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ralvirix.Telnezo.Common.DLNA.Logging;
using Ralvirix.Telnezo.Common.DLNA.Notification;
using Ralvirix.Telnezo.Common.DLNA.Service;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;
using Ralvirix.Telnezo.Common.DLNA.Properties;
using System.Diagnostics;

namespace Ralvirix.Telnezo.Common.DLNA.Configuration
{
    public partial class ConfigurationWindow : Form
    {
        /// <summary>
        /// Category string passed with every log entry this form writes.
        /// </summary>
        private const string LogCategory = "ConfigWindow";

        /// <summary>
        /// Publisher id cached for the QR code link; loaded from HandoutsConfig on form load and
        /// fetched from the service on first QR request if still null or empty.
        /// </summary>
        private string _publisherId;
        HandoutsLogger logger = HandoutsLogger.Instance;

        public ConfigurationWindow()
        {
            InitializeComponent();
        }

        private void ConfigurationWindow_Load(object sender, EventArgs e)
        {
            // Logged before initialization so the trace appears even when loading the list fails.
            logger.Write(LogLevel.Trace, LogCategory, "Show ConfigurationWindow.");

            try
            {
                InitializeDestinationList();
            }
            catch (Exception exc)
            {
                // Any failure here has already been wrapped as a HandoutsException by
                // InitializeDestinationList, so exc.Message is the user-facing text built there.
                logger.Write(LogLevel.Error, LogCategory, "Failed to Initialize Device List", exc, true);
                MessageBox.Show(this, exc.Message, "RALVIRIX TELNEZO Handouts", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void InitializeDestinationList()
        {
            try
            {
                // The icons are registered under the DestinationListItem key constants so that
                // items can refer to them by ImageKey in RefreshDestinationList.
                DeviceImageList.Images.Add(DestinationListItem.IconKeyUnselected, Resources.TabletIcon);
                DeviceImageList.Images.Add(DestinationListItem.IconKeySelected, Resources.TabletIconSelected);

                using (HandoutsConfig handoutsConfig = new HandoutsConfig())
                {
                    _publisherId = handoutsConfig.PublisherId;
                }

                // Runs last, after the image keys exist, so the new items can use the unselected
                // icon.
                RefreshDestinationList();
            }
            catch (WebAPIException waExc)
            {
                string message = string.Format(HandoutsResource.MessageHandoutsNetworkError, waExc.HandoutsErrorCode);
                if (waExc.HasMessage)
                {
                    message += "\n\n" + waExc.Message;
                }

                // This HandoutsException is not caught by the sibling catch below, because a catch
                // clause does not handle exceptions thrown from another catch of the same try; it
                // reaches the caller with its network-error code intact.
                throw new HandoutsException((int)ResultCode.WebAPIConnectionError, message, waExc);
            }
            catch (Exception exc)
            {
                string message = string.Format(HandoutsResource.MessageHandoutsUnknownError, (int)ResultCode.OtherUnknownError);
                throw new HandoutsException((int)ResultCode.OtherUnknownError, message, exc);
            }
        }

        private void RefreshDestinationList()
        {
            // The view is cleared before fetching, so a null result or an exception from the fetch
            // leaves the list empty.
            RegisteredDeviceList.Items.Clear();
            NotificationManager notificationManager = NotificationManager.Instance;
            List<DestinationInfo> destinationList = notificationManager.GetDestinationList();
            if (destinationList == null) return;

            foreach (DestinationInfo destinationInfo in destinationList)
            {
                ListViewItem listItem = new DestinationListItem(destinationInfo);
                // Every item starts with the unselected icon regardless of its earlier state.
                listItem.ImageKey = DestinationListItem.IconKeyUnselected;

                RegisteredDeviceList.Items.Add(listItem);
            }
        }

        private void ShowQrCodeLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            RelatedDeviceManagerService relatedDeviceManager = new RelatedDeviceManagerService();
            try
            {
                try
                {
                    // The id is fetched from the service and saved to the configuration only when
                    // none is cached, so later clicks reuse the cached value without a network
                    // call.
                    if (string.IsNullOrEmpty(_publisherId))
                    {
                        using (HandoutsConfig handoutsConfig = new HandoutsConfig())
                        {
                            _publisherId = relatedDeviceManager.GetPublisherId();
                            handoutsConfig.PublisherId = _publisherId;
                        }
                    }

                    string qrCodeUrl = relatedDeviceManager.GetPublisherQrCodeURL(_publisherId);
                    // Hands the URL to the operating system shell, which opens it with the
                    // registered handler.
                    Process.Start(qrCodeUrl);
                }
                catch (WebAPIException waExc)
                {
                    string message = string.Format(HandoutsResource.MessageHandoutsNetworkError, waExc.HandoutsErrorCode);
                    if (waExc.HasMessage)
                    {
                        message += "\n\n" + waExc.Message;
                    }

                    throw new HandoutsException((int)ResultCode.WebAPIConnectionError, message, waExc);
                }
                catch (Exception exc)
                {
                    string message = string.Format(HandoutsResource.MessageHandoutsUnknownError, (int)ResultCode.OtherUnknownError);
                    throw new HandoutsException((int)ResultCode.OtherUnknownError, message, exc);
                }
            }
            catch (Exception exc)
            {
                logger.Write(LogLevel.Error, LogCategory, "Failed to Refresh Device List", exc, true);
                MessageBox.Show(this, exc.Message, "RALVIRIX TELNEZO Handouts", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void SelectAllButton_Click(object sender, EventArgs e)
        {
            // The cast is valid because RefreshDestinationList adds only DestinationListItem
            // objects to the list.
            foreach(DestinationListItem item in RegisteredDeviceList.Items)
            {
                item.Checked = true;
            }
        }


        private void DeselectAllButton_Click(object sender, EventArgs e)
        {
            foreach (DestinationListItem item in RegisteredDeviceList.Items)
            {
                item.Checked = false;
            }
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    // The list is disabled during the refresh; the finally block re-enables it on
                    // success, on the handled error, and after any return.
                    RegisteredDeviceList.Enabled = false;

                    // RefreshDestinationList does no wrapping of its own, so the two catches below
                    // give its errors the same codes and messages as the other operations.
                    RefreshDestinationList();
                }
                catch (WebAPIException waExc)
                {
                    string message = string.Format(HandoutsResource.MessageHandoutsNetworkError, waExc.HandoutsErrorCode);
                    if (waExc.HasMessage)
                    {
                        message += "\n\n" + waExc.Message;
                    }
                    throw new HandoutsException((int)ResultCode.WebAPIConnectionError, message, waExc);
                }
                catch (Exception exc)
                {
                    string message = string.Format(HandoutsResource.MessageHandoutsUnknownError, (int)ResultCode.OtherUnknownError);
                    throw new HandoutsException((int)ResultCode.OtherUnknownError, message, exc);
                }
            }
            catch (Exception exc)
            {
                logger.Write(LogLevel.Error, LogCategory, "Failed to Refresh Device List", exc, true);
                MessageBox.Show(this, exc.Message, "RALVIRIX TELNEZO Handouts", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                RegisteredDeviceList.Enabled = true;
            }
        }

        private void DeleteSelectionButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Disabled before the early returns; the finally block still re-enables the list
                // when there is nothing checked or the user declines.
                RegisteredDeviceList.Enabled = false;

                if (RegisteredDeviceList.CheckedItems.Count == 0)
                {
                    return;
                }

                if (MessageBox.Show(this, HandoutsResource.MessageDeleteDevice,
                    "RALVIRIX TELNEZO Handouts", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                {
                    return;
                }

                // After a successful removal the list is rebuilt from NotificationManager; if
                // removal throws, the refresh is skipped and the old items stay.
                RemoveDeviceList();
                RefreshDestinationList();
            }
            catch (Exception exc)
            {
                logger.Write(LogLevel.Error, LogCategory, "Failed to Delete Device", exc, true);
                // Errors from RemoveDeviceList arrive as HandoutsException, so exc.Message carries
                // the text it built.
                MessageBox.Show(this, exc.Message, "RALVIRIX TELNEZO Handouts", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                RegisteredDeviceList.Enabled = true;
            }
        }


        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();

            logger.Write(LogLevel.Trace, LogCategory, "Close ConfigurationWindow.");
        }

        /// <summary>
        /// Removes the checked, selectable devices from the publisher in one service call.
        /// </summary>
        private void RemoveDeviceList()
        {
            List<string> destinationList = GetTargetDestinationList();
            // No service call or configuration read happens when nothing qualifies, for example
            // when every checked item has IsSelectedDevice false.
            if (destinationList.Count == 0) return;

            try
            {
                string publisherId;
                using (HandoutsConfig handoutsConfig = new HandoutsConfig())
                {
                    // The publisher id is read from the configuration on each delete rather than
                    // from the cached _publisherId field.
                    publisherId = handoutsConfig.PublisherId;
                }

                RelatedDeviceManagerService relatedDeviceManager = new RelatedDeviceManagerService();
                relatedDeviceManager.RemoveDeviceFromPublisher(publisherId, destinationList);
            }
            catch (WebAPIException waExc)
            {
                string message = string.Format(HandoutsResource.MessageHandoutsNetworkError, waExc.HandoutsErrorCode);
                if (waExc.HasMessage)
                {
                    message += "\n\n" + waExc.Message;
                }

                throw new HandoutsException((int)ResultCode.WebAPIConnectionError, message, waExc);
            }
            catch (Exception exc)
            {
                string message = string.Format(HandoutsResource.MessageHandoutsUnknownError, (int)ResultCode.OtherUnknownError);
                throw new HandoutsException((int)ResultCode.OtherUnknownError, message, exc);
            }
        }

        /// <summary>
        /// Collects device ids from checked items, skipping those whose IsSelectedDevice is false;
        /// with three checked items and one of them not selectable, two ids are returned. An empty
        /// list is returned when nothing is checked.
        /// </summary>
        private List<string> GetTargetDestinationList()
        {
            List<string> destinationDeviceId = new List<string>();

            foreach (DestinationListItem listItem in RegisteredDeviceList.CheckedItems)
            {
                if (!listItem.IsSelectedDevice) continue;
                destinationDeviceId.Add(listItem.DestinationInfo.DestinationDeviceId);
            }

            return destinationDeviceId;
        }
    }
}
