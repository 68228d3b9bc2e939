/*
 * Drives a firmware upgrade of a connected headset from a Xamarin.Forms page. A tap or a
 * DeviceReady event calls StartUpdate, which sends COMMAND_VM_UPGRADE_CONNECT through GaiaLink.
 * Replies come back through App.DeviceUpdateDataReceived into ParseReceivedUpdateData, which
 * strips the Gaia header. It hands acks to the onVM* handlers and VMU_PACKET notifications to
 * HandleVMUPacket, which moves through sync, start, chunked data transfer from an embedded image,
 * validation, transfer-complete, commit and complete. Fields such as mResumePoint, startOffset,
 * wasLastPacket, hasToDisconnect and isOnlyAborting carry state between these callbacks, so how a
 * reply is handled depends on what earlier replies set. The user's choices come from UserDialogs
 * confirms whose actions send the next control packet, and UI changes are marshalled to the main
 * thread.
 */
using Acr.UserDialogs;
using Zalvito.Bluetooth;
using Zalvito.Data;
using System;
using System.IO;
using System.Reflection;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatePage83 : ContentPage
    {
        /// <summary>
        /// Stage from UPDATE_SYNC_CFM, or the stage the page last reached; ReceiveStartCFM reads it
        /// to choose the step that follows a successful start.
        /// </summary>
        private ResumePoints mResumePoint;

        /// <summary>
        /// Every command of this page goes out through this one link instance.
        /// </summary>
        private GaiaLink mGaiaLink;

        /// <summary>
        /// Set when the user declines at transfer-complete or commit; the next successful VM
        /// control ack then calls DisconnectUpdate, unless wasLastPacket is also set, which is
        /// checked first.
        /// </summary>
        private bool hasToDisconnect;

        /// <summary>
        /// Set by handleVMUpdateErrors for any error other than verify-failed and battery-low; it
        /// makes AbortUpdate confirm the error and disconnect instead of sending an abort request.
        /// Cleared again by onVMDisconnected.
        /// </summary>
        private bool hasReceivedFatalError;

        /// <summary>
        /// Raw error payload kept so sendErrorConfirmation can send the same bytes back.
        /// </summary>
        private byte[] mReceivedErrorCode = null;

        /// <summary>
        /// Gate for AbortUpdate: only a running update sends an abort or error confirmation.
        /// Because AbortUpdate clears it, a second call does nothing. StartUpdate sets it and
        /// UpdateComplete clears it.
        /// </summary>
        private bool isUpdating = false;

        /// <summary>
        /// Retries of UPDATE_START_REQ after UPDATE_START_ERROR_APP_NOT_READY; reset to 0 on
        /// success and on final failure.
        /// </summary>
        private int mStartAttempts;

        /// <summary>
        /// Index in file of the next chunk to send. ReceiveDataBytesReq advances it, and it returns
        /// to 0 after the last chunk and on a VM disconnect ack.
        /// </summary>
        private int startOffset;

        private const int START_ATTEMPTS_MAX = 5;

        /// <summary>
        /// Marks that the final chunk was sent, so the ack for that UPDATE_DATA moves on to
        /// validation.
        /// </summary>
        private bool wasLastPacket = false;

        /// <summary>
        /// Set on a verify failure so that UPDATE_ABORT_CFM restarts the session through DoUpdate
        /// instead of disconnecting.
        /// </summary>
        private bool isOnlyAborting;

        /// <summary>
        /// Image bytes, loaded on the first data request and dropped after the last chunk, so a new
        /// transfer loads them again.
        /// </summary>
        private byte [] file;

        private bool isAborting = false;

        /// <summary>
        /// Largest chunk a Gaia payload can carry after the VMUPacket.LENGTH_REQUIRED_INFORMATION
        /// bytes. ReceiveDataBytesReq caps chunks at one less than this, which leaves room for the
        /// flag byte that sendData puts in front, so the payload stays within MAX_DATA.
        /// </summary>
        private static int MAX_DATA = Gaia.MAX_PAYLOAD - VMUPacket.LENGTH_REQUIRED_INFORMATION;

        /// <summary>
        /// Localized strings for the XAML bindings; the constructor makes the page its own
        /// BindingContext.
        /// </summary>
        public string CheckUpdate { get => AppResources.CheckUpdate; }

        public string FirmwareUpgrade { get => AppResources.FirmwareUpgrade; }

        public string FirmwareUpgradeTips { get => AppResources.FirmwareUpgradeTips; }

        public string NewFirmwareVersion { get => AppResources.NewFirmwareVersion + ": V2.0"; }

        string version = "Headphone firmware version: 0";
        /// <summary>
        /// Raises OnPropertyChanged only when the text really changes, so bound labels refresh. The
        /// constructor replaces the initial text.
        /// </summary>
        public string Version
        {
            get => version;
            set
            {
                if (version != value)
                {
                    version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }

        public string Cancel { get => AppResources.Cancel; }

        /// <summary>
        /// The shown current version is FirmwareVersion.version + 1; for example, a stored version
        /// of 0 shows "V1.0".
        /// </summary>
        public UpdatePage83()
        {
            InitializeComponent();

            BindingContext = this;
            mGaiaLink = new GaiaLink();
            Version = AppResources.CurFirmwareVersion + ": V" + (App.device.FirmwareVersion.version + 1) + ".0";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
          
            // Flag read outside this page while the update page is shown; OnDisappearing clears it
            // together with IsStartUpdating.
            App.IsUpdate = true;
            // The update packets reach the page while it shows; OnDisappearing unsubscribes.
            App.DeviceUpdateDataReceived += ParseReceivedUpdateData;
            // While the page shows, each DeviceReady starts a new session. That session resumes at
            // whatever stage the headset reports in UPDATE_SYNC_CFM.
            App.bluetooth.DeviceReady += OnDeviceReady;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Releases the screen lock taken by StartUpdate.
            ScreenLock.RequestRelease();
            App.IsUpdate = false;
            App.IsStartUpdating = false;
            App.bluetooth.DeviceReady -= OnDeviceReady;
            // A page that has left stops answering the headset, so a later UpdatePage83 is the only
            // one that sends the image.
            App.DeviceUpdateDataReceived -= ParseReceivedUpdateData;
        }

        /// <summary>
        /// Turns on data reception and waits for the connection check before StartUpdate.
        /// StartUpdate touches progress views, so it is queued to the main thread.
        /// </summary>
        async private void OnDeviceReady(object sender, BluetoothDeviceEventArgs e)
        {
            App.bluetooth.StartReceiveData();
            await App.deviceController.CheckConnection();
            Device.BeginInvokeOnMainThread(StartUpdate);
        }


        /// <summary>
        /// Gaia frame with a flags byte, a two-byte command id and a payload from OFFS_PAYLOAD.
        /// When FLAG_CHECK is set, a trailing checksum is left out, so an n-byte frame gives n -
        /// OFFS_PAYLOAD - 1 payload bytes. Clearing ACK_MASK lets an ack fall into the same case as
        /// the command it answers.
        /// </summary>
        public void ParseReceivedUpdateData(object sender, byte[] data)
        {
            if (data == null)
            {
                return;
            }
            byte[] payload = null;
            int flags = data[Gaia.OFFS_FLAGS];
            int length = data.Length - Gaia.OFFS_PAYLOAD;
            if ((flags & Gaia.FLAG_CHECK) != 0)
            {
                // subtract separate checksum byte from data length
                length -= 1;
            }
            int commandId = GetIntFromByteArray(data, Gaia.OFFS_COMMAND_ID);
            int command = commandId & (~Gaia.ACK_MASK);

            if (length > 0)
            {
                payload = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    payload[i] = data[i + Gaia.OFFS_PAYLOAD];
                }
            }

            // Frames with no payload are dropped, so every case below can read payload[0].
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            switch (command)
            {
                case Gaia.COMMAND_VM_UPGRADE_CONNECT: // ack
                    // In an ack the first payload byte is the status, and 0 means success. On
                    // success DoUpdate registers for notifications and syncs; otherwise the update
                    // is aborted.
                    var status = payload[0] == 0;

                    if (status)
                    {
                        DoUpdate();
                    }
                    else
                    {
                        AbortUpdate();
                    }

                    System.Console.WriteLine("Received \"VM connection\" packet with a " + status + " status.");

                    break;


                // The disconnect ack resets session state whatever its status says.
                case Gaia.COMMAND_VM_UPGRADE_DISCONNECT: // ack
                    status = payload[0] == 0;

                    System.Console.WriteLine("Received \"VM disconnection\" packet with a " + status + " status.");
                        onVMDisconnected();
                    break;

                // Every UPDATE_* packet goes out as COMMAND_VM_UPGRADE_CONTROL, so this ack
                // follows each of them. Success runs any follow-up queued in wasLastPacket or
                // hasToDisconnect.
                case Gaia.COMMAND_VM_UPGRADE_CONTROL: // ack
                    status = payload[0] == 0;

                    if (status){

                        onVMControlSucceed();
                    }
                    else{
                        onVMControlFailed();
                    }

                    System.Console.WriteLine("Received \"VM Control\" packet with a " + status + " status.");
                    break;

                // The headset sends its VMU packets as event notifications, which DoUpdate
                // registered for.
                case Gaia.COMMAND_EVENT_NOTIFICATION:
                    System.Console.WriteLine("Received \"Notification\" packet.");
                    HandleEvent(payload);
                    break;

                default:
                    if ((command & Gaia.ACK_MASK) != 0)
                    {
                        System.Console.WriteLine("ACK - command: " + command);
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Rewinds startOffset so the next transfer counts from the start of the image, and clears
        /// the fatal-error flag for a new session.
        /// </summary>
        public void onVMDisconnected()
        {
           

            if (hasReceivedFatalError)
            {
                hasReceivedFatalError = false;
            }

            startOffset = 0;
        }


        /// <summary>
        /// wasLastPacket is checked before hasToDisconnect, so after the final chunk the ack leads
        /// to validation. The resume point is set first, so a restarted session resumes at
        /// validation.
        /// </summary>
        public void onVMControlSucceed()
        {
            if (wasLastPacket)
            {
                wasLastPacket = false;

                setResumePoint(ResumePoints.VALIDATION);

                SendValidationDoneReq();
            }
            else if (hasToDisconnect)
            {
                hasToDisconnect = false;

                DisconnectUpdate();
            }
        }

        /// <summary>
        /// A failed control ack drops both pending follow-ups.
        /// </summary>
        public void onVMControlFailed()
        {
            wasLastPacket = false;
            hasToDisconnect = false;
        }

        /// <summary>
        /// The first payload byte is the event id, and the rest is the VMU packet. Events other
        /// than VMU_PACKET are ignored. The caller makes sure payload has at least one byte.
        /// </summary>
        private void HandleEvent(byte[] payload)
        {
            if (payload[0] == (byte)Gaia.EventId.VMU_PACKET)
            {
                var vmuPayload = new byte[payload.Length - 1];
                Array.Copy(payload, 1, vmuPayload, 0, payload.Length - 1); 
                var packet = VMUPacket.BuildPacketFromBytes(vmuPayload);
                HandleVMUPacket(packet);
            }
        }
        private void HandleVMUPacket(VMUPacket packet)
        {
            // Headset-driven sequence: sync confirm, start confirm, repeated data byte requests,
            // validation, transfer complete, commit, complete. The error and abort cases can leave
            // this sequence or restart it.
            switch (packet.GetOpCode())
            {
                case OpCodes.UPDATE_SYNC_CFM:
                    ReceiveSyncCFM(packet);
                    break;

                case OpCodes.UPDATE_START_CFM:
                    ReceiveStartCFM(packet);
                    break;

                case OpCodes.UPDATE_DATA_BYTES_REQ:
                    ReceiveDataBytesReq(packet);
                    break;

                case OpCodes.UPDATE_ABORT_CFM:
                    System.Console.WriteLine("received UPDATE_ABORT_CFM");
                    // An abort that came from a verify failure starts again from DoUpdate; any
                    // other abort ends the session.
                    if (isOnlyAborting)
                    {
                        DoUpdate();
                        isOnlyAborting = false;
                    } 
                    else
                    {
                        DisconnectUpdate();
                    }
                    break;

                case OpCodes.UPDATE_ERROR_WARN_IND:
                    System.Console.WriteLine("received UPDATE_ERROR_WARN_IND");
                    handleVMUpdateErrors(packet);
                    break;

                case OpCodes.UPDATE_IS_VALIDATION_DONE_CFM:
                    System.Console.WriteLine("received UPDATE_IS_VALIDATION_DONE_CFM");
                    // Each confirm is answered with a new request, so the page keeps asking until
                    // the headset sends UPDATE_TRANSFER_COMPLETE_IND.
                    SendValidationDoneReq();
                    break;

                case OpCodes.UPDATE_TRANSFER_COMPLETE_IND:
                    System.Console.WriteLine("received UPDATE_TRANSFER_COMPLETE_IND");
                    setResumePoint(ResumePoints.TRANSFER_COMPLETE);
                    ReceiveTransferCompleteInd();
                    break;

                case OpCodes.UPDATE_COMMIT_REQ:
                    System.Console.WriteLine("received UPDATE_COMMIT_RES");
                    ReceiveCommitReq();
                    break;

                case OpCodes.UPDATE_ERASE_SQIF_REQ:
                    System.Console.WriteLine("received UPDATE_ERASE_SQIF_REQ");
                    // Only the resume point changes here; no reply is sent.
                    setResumePoint(ResumePoints.COMMIT);
                    break;

                case OpCodes.UPDATE_COMPLETE_IND:
                    UpdateComplete();
                    System.Console.WriteLine("The update is complete.");
                    break;

                default:
                    System.Console.WriteLine("Received VM packet: " + Utils.GetStringFromBytes(packet.getBytes()));
                    break;
            }
        }

        private void OnClickBack(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Starts only when FirmwareVersion.version + 1 is below 2. A stored version of 0 gives 1
        /// and starts; a stored 1 gives 2 and only shows the toast.
        /// </summary>
        private void OnClickUpdate(object sender, EventArgs e)
        {
            // check if new update exists
            if (App.device.FirmwareVersion.version + 1 < 2)
            {
              StartUpdate();
            }
            else
            {
               ShowToast("Firmware version is up to date.", false);
            }
        }

        /// <summary>
        /// Hides and zeroes the progress panel before aborting; AbortUpdate does nothing when no
        /// update is running.
        /// </summary>
        private void OnClickCancelUpdate(object sender, EventArgs e)
        {
            isAborting = true;
            progressLayout.IsVisible = false;
            progressBar.Progress = 0;
            AbortUpdate();
        }

        private void ShowProgressDialog()
        {
            progressLabel.Text = "0%";
            progressBar.Progress = 0;
            progressLayout.IsVisible = true;
        }

        /// <summary>
        /// Does nothing while the panel is hidden, so chunks that arrive after a cancel don't show
        /// it again. The 0–100 value maps to 0–1 on the bar, and 100 or more hides the panel.
        /// </summary>
        private void UpdateProgress( int progress)
        {
            if (progressLayout.IsVisible)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    progressLabel.Text = progress + "%";
                    progressBar.Progress = progress / 100f;
                    if (progress >= 100)
                    {
                        progressLayout.IsVisible = false;
                    }
                });
            }
        }

        /// <summary>
        /// Keeps the screen on, shows progress at 0% and sends the connect command; its ack
        /// continues in ParseReceivedUpdateData.
        /// </summary>
        private void StartUpdate()
        {
            ScreenLock.RequestActive();
            isUpdating = true;
            App.IsStartUpdating = true;
            ShowProgressDialog();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONNECT);
        }

        /// <summary>
        /// Clears the update state on the main thread and shows a confirm with empty cancel text.
        /// Its action disconnects the device whatever the answer.
        /// </summary>
        private void UpdateComplete()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                isUpdating = false;
                progressLayout.IsVisible = false;
                UserDialogs.Instance.HideLoading();
                App.IsStartUpdating = false;
                var confirm = new ConfirmConfig();
                confirm.SetMessage(AppResources.UpdateSuccess).SetOkText(AppResources.OK).SetCancelText("").SetAction(UpdateCompleteAction);
                UserDialogs.Instance.Confirm(confirm);
            });
        }


        private void UpdateCompleteAction(bool confirmed)
        {
            App.bluetooth.DisconnectDevice();
        }

        /// <summary>
        /// Three-second toast with a white background; error text is red, other text blue.
        /// </summary>
        void ShowToast(string text, bool isError)
        {
            var toast = new ToastConfig(text);
            toast.SetDuration(3000);
            toast.SetBackgroundColor(System.Drawing.Color.FromArgb(255, 255, 255));
            if (isError)
            {
                toast.SetMessageTextColor(System.Drawing.Color.FromArgb(255, 0, 0));
            }
            else
            {
                toast.SetMessageTextColor(System.Drawing.Color.FromArgb(0, 170, 236));
            }
            UserDialogs.Instance.Toast(toast);
        }

        /// <summary>
        /// Registers for VMU_PACKET notifications before syncing, because UPDATE_SYNC_CFM arrives
        /// as such a notification.
        /// </summary>
        private void DoUpdate()
        {
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_REGISTER_NOTIFICATION, new byte[] { (byte)Gaia.EventId.VMU_PACKET });
            SendSyncReq();
        }

        /// <summary>
        /// Also called from ReceiveStartCFM when a session resumes at TRANSFER_COMPLETE. Asks the
        /// user whether to go on.
        /// </summary>
        private void ReceiveTransferCompleteInd()
        {
            setResumePoint(ResumePoints.TRANSFER_COMPLETE);

            Device.BeginInvokeOnMainThread(() =>
            {
                progressLayout.IsVisible = false;
                var confirm = new ConfirmConfig();
                confirm.UseYesNo().SetMessage(AppResources.DataTransferCompleteTip).SetTitle(AppResources.DataTransferComplete).SetOkText(AppResources.Yes).SetCancelText(AppResources.No).SetAction(TransferCompleteAction);
                UserDialogs.Instance.Confirm(confirm);
            });
        }

        /// <summary>
        /// Yes continues the update. No sends the abort response and sets hasToDisconnect, so the
        /// control ack for that response disconnects.
        /// </summary>
        private void TransferCompleteAction(bool confirmed)
        {
            if (confirmed)
            {
                UserDialogs.Instance.ShowLoading("Updating");
                SendTransferCompleteReq(true);
            }
            else
            {
                SendTransferCompleteReq(false);
                hasToDisconnect = true;
            }
        }

        private void ReceiveCommitReq()
        {
            System.Console.WriteLine("received UPDATE_COMMIT_RES");
            setResumePoint(ResumePoints.COMMIT);

            AskForCommitCFM();
        }

        private void AskForCommitCFM()
        {
            Device.BeginInvokeOnMainThread(() =>
            {

                UserDialogs.Instance.HideLoading();
                progressLayout.IsVisible = false;
                var confirm = new ConfirmConfig();
                confirm.UseYesNo().SetMessage(AppResources.DataCommitTip).SetTitle(AppResources.DataCommit).SetOkText(AppResources.Yes).SetCancelText("").SetAction(AskForCommitCFMAction);
                UserDialogs.Instance.Confirm(confirm);
            });

        }

        private void AskForCommitCFMAction(bool confirmed)
        {
            if (confirmed)
            {
                UserDialogs.Instance.ShowLoading("Updating");
                SendCommitCFM(true);
            }
            else
            {
                SendCommitCFM(false);
                hasToDisconnect = true;
            }
        }

        /// <summary>
        /// One-byte VMU packet carrying the user's choice. In both cases a reconnect is scheduled
        /// afterwards.
        /// </summary>
        private void SendTransferCompleteReq(bool process)
        {
            byte[] data = new byte[1];

            if (process)
            {
                data[0] = OpCodes.UPDATE_TRANSFER_COMPLETE_CONTINUE;
            } 
            else
            {
                data[0] = OpCodes.UPDATE_TRANSFER_COMPLETE_ABORT;
            }
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_TRANSFER_COMPLETE_RES, 1, data);

            byte[] the_data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, the_data);

            System.Console.WriteLine("send UPDATE_TRANSFER_COMPLETE_RES: " + Utils.GetStringFromBytes(the_data));

            ReConnect();
        }

        /// <summary>
        /// Schedules a single ConnectDevice after 20 seconds; OnTimer returns false, so the timer
        /// does not repeat.
        /// </summary>
        private void ReConnect()
        {
            System.Console.WriteLine("尝试重连..");
            Device.StartTimer(TimeSpan.FromSeconds(20), OnTimer);
        }

        private bool OnTimer()
        {
            App.bluetooth.ConnectDevice(App.device.DeviceKey);
            return false;
        }

        /// <summary>
        /// Same shape as SendTransferCompleteReq, but with no reconnect.
        /// </summary>
        private void SendCommitCFM(bool process)
        {
            byte[] data = new byte[1];

            if (process)
            {
                data[0] = OpCodes.UPDATE_COMMIT_CONTINUE;
            }
            else
            {
                data[0] = OpCodes.UPDATE_COMMIT_ABORT;
            }
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_COMMIT_CFM, 1, data);

            byte[] the_data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, the_data);

            System.Console.WriteLine("send UPDATE_COMMIT_CFM: " + Utils.GetStringFromBytes(the_data));
        }

        /// <summary>
        /// The first two data bytes form the error code. Verify failure aborts and then restarts,
        /// low battery asks the user, and any other code is treated as fatal.
        /// </summary>
        private void handleVMUpdateErrors(VMUPacket packet)
        {
            var data = packet.GetData();
            var error_code = Utils.ExtractIntField(data, 0, 2, false);

            System.Console.WriteLine("Receive VM UPDATE ERRORS with code: " + Utils.GetStringFromBytes(data));

            switch (error_code)
            {
                case OpCodes.UPDATE_ERROR_VERIFY_FAILED:
                    isOnlyAborting = true;
                    AbortUpdate();
                    return;

                case OpCodes.UPDATE_ERROR_BATTERY_LOW:
                    displayBatteryLowAlert();
                    return;

                default:
                    hasReceivedFatalError = true;
                    mReceivedErrorCode = data;

                    AbortUpdate();
                    return;
            }
          
        }

        /// <summary>
        /// Yes sends a new sync request to retry; any other answer leaves the session where it is.
        /// </summary>
        private void displayBatteryLowAlert()
        {
           var alert = new ConfirmConfig();
            alert.UseYesNo().SetTitle(AppResources.updateAlertBatteryLowTitle).SetMessage(AppResources.UpdateAlertBatteryLowTips).SetOkText(AppResources.OK).SetCancelText(AppResources.ResetCancel).SetAction(BatteryLowAction);
            UserDialogs.Instance.Confirm(alert);
        }

        void BatteryLowAction(bool confirmed)
        { 
            if (confirmed)
            {
                SendSyncReq();
            }
        }


        /// <summary>
        /// A fatal error is confirmed with the stored code and the VM link is closed at once.
        /// Otherwise UPDATE_ABORT_REQ is sent, and UPDATE_ABORT_CFM decides what happens next.
        /// </summary>
        public void AbortUpdate()
        {
            if (isUpdating)
            {
                isUpdating = false;
                App.IsStartUpdating = false;
                if (hasReceivedFatalError)
                {
                    sendErrorConfirmation(mReceivedErrorCode);

                    DisconnectUpdate();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ShowToast(AppResources.UpdateFailureTip, true);
                    });
                }
                else
                {
                    sendAbortReq();
                }
            }
        }


        /// <summary>
        /// Sends back the exact error bytes received, with the fixed length
        /// UPDATE_ERROR_WARN_RES_LENGTH.
        /// </summary>
        private void sendErrorConfirmation(byte[] data)
        {
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_ERROR_WARN_RES, OpCodes.UPDATE_ERROR_WARN_RES_LENGTH, data);
            var pkt = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, pkt);
            System.Console.WriteLine("send UPDATE_ABORT_REQ: " + Utils.GetStringFromBytes(pkt));
        }

        private void sendAbortReq()
        {
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_ABORT_REQ, 0x00, null);
            var data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, data);
            System.Console.WriteLine("send UPDATE_ABORT_REQ: " + Utils.GetStringFromBytes(data));
        }

        private void SendSyncReq()
        {
            // Written out by hand instead of built with VMUPacket. The headset answers with
            // UPDATE_SYNC_CFM.
            byte[] data = { OpCodes.UPDATE_SYNC_REQ, 0x00, 0x04, 0x9C, 0x5E, 0xA0, 0x7A };
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, data);

            System.Console.WriteLine("send UPDATE_SYNC_REQ: " + Utils.GetStringFromBytes(data));
        }


        /// <summary>
        /// The request carries a length and an offset, each BYTES_IN_INT bytes long. A request of
        /// any other total size is only logged.
        /// </summary>
        private void ReceiveDataBytesReq(VMUPacket packet)
        {
            
            var data = packet.GetData();
            System.Console.WriteLine("received UPDATE_DATA_BYTES_REQ: " + Utils.GetStringFromBytes(data));

            if (data.Length == OpCodes.UPDATE_DATA_BYTES_REQ_LENGTH)
            {
                
                // Loads the image from the assembly's embedded resource in reads of up to 100
                // bytes; a read that returns 0 ends the loop early.
                if (file == null)
                {
					Assembly assembly = typeof(UpdatePage83).GetTypeInfo().Assembly;
					Stream stream = assembly.GetManifestResourceStream("Zalvito.Droid.qcc3008_upg_AW_83_V50.bin");

                    Console.WriteLine("===stream=" + stream.Length);
                    byte[] array = new byte[stream.Length];

                    int byteCanReaded = (int)stream.Length;
                    int readCount = 0;

					while (byteCanReaded > 0)
					{          
                        int readBuffer = 100;

                        int currentRead=0;
                        if (array.Length - readCount >= readBuffer)
						{
							currentRead = stream.Read(array, readCount, readBuffer);
                        }
                        else
                        {
                            currentRead = stream.Read(array, readCount, array.Length - readCount);
                        }
						
                        if (currentRead == 0)
                        {
                            break;
                        }
						readCount += currentRead;
						byteCanReaded -= currentRead;
                    }

                    stream.Close();
                    
					file = array;

				}

                // Computed from the position before this chunk is sent; for example, 500 of 2000
                // bytes gives 25.
                var percentage = startOffset * 100 / file.Length;
                UpdateProgress(percentage);
                System.Console.WriteLine("percentage=" + percentage);

                var length = Utils.ExtractIntField(data, 0, Utils.BYTES_IN_INT, false);
                var offset = Utils.ExtractIntField(data, Utils.BYTES_IN_INT, Utils.BYTES_IN_INT, false);

                // A negative or oversized length becomes MAX_DATA - 1.
                if (length < 0 || length > MAX_DATA - 1)
                {
                    length = MAX_DATA - 1;
                }
                // A positive offset skips forward from the current position, but only when the
                // result stays inside the file. For example, startOffset 100 and offset 20 give
                // 120.
                if (offset > 0 && offset + startOffset < file.Length)
                {
                    startOffset += offset;
                }


                // Last chunk when no more than the requested length remains, and then only what
                // remains is copied. Example: 1000 bytes, offset 950, length 100 gives a last chunk
                // of 50 bytes.
                var lastPacket = (file.Length - startOffset) <= length;
                var piecesOfdata = new byte[lastPacket ? file.Length - startOffset : length];

                Utils.PutArrayField(file, startOffset, piecesOfdata, 0, piecesOfdata.Length, false);

                sendData(lastPacket, piecesOfdata);

                // After the last chunk, wasLastPacket lets the coming control ack start
                // validation. startOffset and file are reset for any later transfer.
                if (lastPacket)
                {
                    wasLastPacket = true;
                    startOffset = 0;
                    file = null;
                }
                else
                {
                    startOffset += length;
                }

            }
            else
            {
                System.Console.WriteLine("UPDATE_DATA_BYTES_REQ with wrong arguments.");
            }

        }

        /// <summary>
        /// The chunk goes out behind one flag byte that tells the headset whether it is the last
        /// one.
        /// </summary>
        private void sendData(bool lastPacket, byte[] data)
        {
            var payload = new byte[data.Length + 1];
            payload[0] = lastPacket ? OpCodes.UPDATE_DATA_LAST_PACKET : OpCodes.UPDATE_DATA_NOT_LAST_PACKET;
            Utils.PutArrayField(data, 0, payload, 1, data.Length, false);

            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_DATA, payload.Length, payload);

            var packet = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, packet);

            System.Console.WriteLine("send UPDATE_DATA, last packet: " + payload[0] + " - data length: " + data.Length);
        }

        /// <summary>
        /// On success the retry count resets and the session resumes at mResumePoint. DATA_TRANSFER
        /// and any unlisted value start the data transfer. An empty reply or another error is only
        /// logged.
        /// </summary>
        private void ReceiveStartCFM(VMUPacket packet)
        {
            var data = packet.GetData();

            System.Console.WriteLine("received UPDATE_START_CFM: " + Utils.GetStringFromBytes(data));

            if (data.Length > 0)
            {
                if (data[0] == OpCodes.UPDATE_START_CFM_SUCCESS)
                {
                    mStartAttempts = 0;
                    switch (mResumePoint)
                    {
                        case ResumePoints.COMMIT:
                            System.Console.WriteLine("received ResumePoints.COMMIT");
                            
                            AskForCommitCFM();
                            break;

                        case ResumePoints.TRANSFER_COMPLETE:
                            System.Console.WriteLine("received ResumePoints.TRANSFER_COMPLETE");
                            ReceiveTransferCompleteInd();
                            break;

                        case ResumePoints.IN_PROGRESS:
                            sendInProgressRes();
                            break;

                        case ResumePoints.VALIDATION:
                            SendValidationDoneReq();
                            break;

                        case ResumePoints.DATA_TRANSFER:
                        default:
                            sendStartDataReq();
                            break;
                    }
                }
                else if (data[0] == OpCodes.UPDATE_START_ERROR_APP_NOT_READY && mStartAttempts < START_ATTEMPTS_MAX)
                {
                    // The start is asked for again, at most START_ATTEMPTS_MAX times.
                    mStartAttempts++;
                    SendStartReq();
                }
                else
                {
                    mStartAttempts = 0;
                    System.Console.WriteLine("UPDATE_START failed.");
                }
            }
            else
            {
                mStartAttempts = 0;
                System.Console.WriteLine("UPDATE_START failed.");
            }
        }

        private void SendValidationDoneReq()
        {
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_IS_VALIDATION_DONE_REQ, 0x00, null);
            var data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, data);
            System.Console.WriteLine("send UPDATE_IS_VALIDATION_DONE_REQ: " + Utils.GetStringFromBytes(data));
        }

        /// <summary>
        /// Notifications are cancelled before the VM disconnect. The disconnect ack then runs
        /// onVMDisconnected.
        /// </summary>
        private void DisconnectUpdate()
        {
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_CANCEL_NOTIFICATION, new byte[] { (byte)Gaia.EventId.VMU_PACKET });
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_DISCONNECT);

            Device.BeginInvokeOnMainThread(() =>
            {
                progressLayout.IsVisible = false;
            });
        }

        /// <summary>
        /// The first data byte becomes the resume point, and the start confirm then acts on it.
        /// </summary>
        private void ReceiveSyncCFM(VMUPacket packet)
        {
            System.Console.WriteLine("received UPDATE_SYNC_CFM: " + Utils.GetStringFromBytes(packet.GetData()));
            setResumePoint((ResumePoints)packet.GetFirstData());
            SendStartReq();
        }

        private void SendStartReq()
        {
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_START_REQ, 0x00, null);
            var data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, data);
            System.Console.WriteLine("send UPDATE_START_REQ: " + Utils.GetStringFromBytes(data));
        }

        /// <summary>
        /// Answers a session that resumes at IN_PROGRESS with UPDATE_IN_PROGRESS_CONTINUE.
        /// </summary>
        private void sendInProgressRes()
        {
            byte[] data = new byte[1];
            data[0] = OpCodes.UPDATE_IN_PROGRESS_CONTINUE;
            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_IN_PROGRESS_RES, 1, data);

            var the_data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, the_data);
            System.Console.WriteLine("send UPDATE_IN_PROGRESS_RES: " + Utils.GetStringFromBytes(the_data));
        }

        /// <summary>
        /// The resume point is recorded before the request; the headset answers with
        /// UPDATE_DATA_BYTES_REQ.
        /// </summary>
        private void sendStartDataReq()
        {
            setResumePoint(ResumePoints.DATA_TRANSFER);

            VMUPacket pk = new VMUPacket(OpCodes.UPDATE_START_DATA_REQ, 0x00, null);
            var data = pk.getBytes();
            mGaiaLink.SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, data);
            System.Console.WriteLine("send UPDATE_START_DATA_REQ: " + Utils.GetStringFromBytes(data));
        }

        private void setResumePoint(ResumePoints point)
        {
            mResumePoint = point;
        }


        /// <summary>
        /// Reads two bytes as a big-endian value, so 0x80 0x01 gives 0x8001. An index past the end
        /// gives 0 instead of throwing.
        /// </summary>
        private int GetIntFromByteArray(byte[] array, int offset)
        {
            try
            {
                return ((array[offset] & 0xFF) << 8) | (array[offset + 1] & 0xFF);
            }
            catch (Exception)
            {
                return 0;
            }
        }



    }
}
