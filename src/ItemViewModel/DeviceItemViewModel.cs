/*
 * Wraps a Bluetooth device's DeviceInformation for data binding, turning its pairing status into
 * localized text and holding button, visibility and glyph state for one row. Each bindable setter
 * raises a change notification only when the new value differs, so reassigning the same value
 * stays silent. The constructor and UpdateDeviceInfo both recompute the pairing text, so it
 * follows every applied update. UpdateThumbnail fills the glyph asynchronously and logs instead of
 * throwing when it fails.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Devices.Enumeration;
using MiviTia.Helper;
using MiviTia.Page;
using MiviTia.SCommon;

namespace MiviTia.ItemViewModel
{
    /// <summary>
    /// One row of BTPairingWindow: a nearby Bluetooth LE device with its pairing state and buttons.
    /// </summary>
    public class DeviceItemViewModel : NotificationObject
    {
        /// <summary>
        /// Idle is the starting value, and callers move it through the other states.
        /// </summary>
        public enum PairingState { Idle, OperationAlreadyInProgress, Done }

        private DeviceInformation _deviceInfo;
        private PairingState _pairingOperationState = PairingState.Idle;
        private string _pairingStateString;
        private bool _isPairButtonEnabled = true;
        private bool _isUnpairButtonEnabled = true;
        /// <summary>
        /// Both action buttons start collapsed, so they stay hidden until a caller picks which one
        /// applies.
        /// </summary>
        private Visibility _pairButtonVisibility = Visibility.Collapsed;
        private Visibility _disconnectButtonVisibility = Visibility.Collapsed;
        private bool _isClavisDevice = false;
        private BitmapImage _glyphBitmapImage;

        public DeviceItemViewModel(DeviceInformation deviceInfo)
        {
            _deviceInfo = deviceInfo;
            // Sets the text during construction so the row shows a status before any update
            // arrives. A null deviceInfo would throw here through DeviceInfo.Pairing.
            UpdatePairingStateMessage();
        }

        public DeviceInformation DeviceInfo
        {
            get { return _deviceInfo; }
        }

        public PairingState PairingOperationState
        {
            get { return _pairingOperationState; }
            // Unlike the other setters, this one raises no notification, so bound controls do not
            // see state changes.
            set { _pairingOperationState = value; }
        }

        public string PairingStateString
        {
            get { return _pairingStateString; }
            set
            {
                // The equality check prevents redundant PropertyChanged events when the same text
                // is set again.
                if (_pairingStateString != value)
                {
                    _pairingStateString = value;
                    NotifyPropertyChanged(() => PairingStateString);
                }
            }
        }

        public bool IsPairButtonEnabled
        {
            get { return _isPairButtonEnabled; }
            set
            {
                if (_isPairButtonEnabled != value)
                {
                    _isPairButtonEnabled = value;
                    NotifyPropertyChanged(() => IsPairButtonEnabled);
                }
            }
        }

        public bool IsUnpairButtonEnabled
        {
            get { return _isUnpairButtonEnabled; }
            set
            {
                if (_isUnpairButtonEnabled != value)
                {
                    _isUnpairButtonEnabled = value;
                    NotifyPropertyChanged(() => IsUnpairButtonEnabled);
                }
            }
        }

        public Visibility PairButtonVisibility
        {
            get { return _pairButtonVisibility; }
            set
            {
                if (_pairButtonVisibility != value)
                {
                    _pairButtonVisibility = value;
                    NotifyPropertyChanged(() => PairButtonVisibility);
                }
            }
        }

        public Visibility DisconnectButtonVisibility
        {
            get { return _disconnectButtonVisibility; }
            set
            {
                if (_disconnectButtonVisibility != value)
                {
                    _disconnectButtonVisibility = value;
                    NotifyPropertyChanged(() => DisconnectButtonVisibility);
                }
            }
        }

        public bool IsClavisDevice
        {
            get { return _isClavisDevice; }
            set
            {
                if (_isClavisDevice != value)
                {
                    _isClavisDevice = value;
                    NotifyPropertyChanged(() => IsClavisDevice);
                }
            }
        }

        public BitmapImage GlyphBitmapImage
        {
            get { return _glyphBitmapImage; }
            set
            {
                if (_glyphBitmapImage != value)
                {
                    _glyphBitmapImage = value;
                    NotifyPropertyChanged(() => GlyphBitmapImage);
                }
            }
        }

        public void UpdatePairingStateMessage()
        {
            // Picks the resource key from IsPaired. For example, a paired device gets the
            // SAS_PAIRED text, and anything else gets SAS_NOT_PAIRED.
            if (DeviceInfo.Pairing.IsPaired)
            {
                PairingStateString = ResDictionary.Instance.GetText("SAS_PAIRED");
            }
            else
            {
                PairingStateString = ResDictionary.Instance.GetText("SAS_NOT_PAIRED");
            }
        }

        public void UpdateDeviceInfo(DeviceInformationUpdate deviceInfoUpdate)
        {
            // Update changes the existing DeviceInformation in place, so the reference stays the
            // same and no setter would fire. That is why the next line raises DeviceInfo
            // explicitly.
            _deviceInfo.Update(deviceInfoUpdate);
            NotifyPropertyChanged(() => DeviceInfo);
            // The update may change the pairing status, so the text is re-evaluated afterwards.
            UpdatePairingStateMessage();
        }

        /// <summary>
        /// Loads the device's glyph. It is called on the page's UI thread, so the image belongs to
        /// it; a glyph that can't be read or decoded leaves the row without an image.
        /// </summary>
        public async Task UpdateThumbnail(BTPairingWindow page)
        {
            try
            {
                DeviceThumbnail deviceThumbnail = await DeviceInfo.GetGlyphThumbnailAsync();
                BitmapImage glyphBitmapImage = new BitmapImage();
                glyphBitmapImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the finished image no longer
                // depends on the thumbnail stream.
                glyphBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                glyphBitmapImage.StreamSource = deviceThumbnail.AsStream();
                glyphBitmapImage.EndInit();
                // The property is assigned only after EndInit succeeds, so an exception at any
                // earlier step leaves GlyphBitmapImage as it was.
                GlyphBitmapImage = glyphBitmapImage;
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging the device name and message, so an
                // awaiting caller never sees the failure.
                VELVEROPenLogger.Logger("UpdateThumbnail failed: " + DeviceInfo.Name + " " + ex.Message);
            }
        }
    }
}
