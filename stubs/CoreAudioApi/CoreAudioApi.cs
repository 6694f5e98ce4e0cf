// Stand-in for the CoreAudioApi library, which wraps Windows' Core Audio and runs on
// Windows only. It keeps one playback device per process, with only the members that
// CaldeRa calls: its volume (0..1, starts at 0.5), its mute, the notification that
// follows each change of them, and a peak meter of 2 channels (0 until a caller sets one).
namespace CoreAudioApi
{
    using System;

    public enum EDataFlow
    {
        eRender
    }

    public enum ERole
    {
        eMultimedia
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData
    {
        private float masterVolume;

        public AudioVolumeNotificationData(float masterVolume)
        {
            this.masterVolume = masterVolume;
        }

        public float MasterVolume
        {
            get { return this.masterVolume; }
        }
    }

    public class AudioEndpointVolume
    {
        private float masterVolumeLevelScalar = 0.5f;
        private bool mute;

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification;

        public float MasterVolumeLevelScalar
        {
            get { return this.masterVolumeLevelScalar; }
            set
            {
                this.masterVolumeLevelScalar = value;
                this.Notify();
            }
        }

        public bool Mute
        {
            get { return this.mute; }
            set
            {
                this.mute = value;
                this.Notify();
            }
        }

        private void Notify()
        {
            AudioEndpointVolumeNotificationDelegate handler = this.OnVolumeNotification;
            if (handler != null)
            {
                handler(new AudioVolumeNotificationData(this.masterVolumeLevelScalar));
            }
        }
    }

    public class AudioMeterInformationChannels
    {
        private float[] peaks = new float[2];

        public float this[int channel]
        {
            get { return this.peaks[channel]; }
            // This setter lets callers feed peaks in; the library's indexer only reads them from
            // the device.
            set { this.peaks[channel] = value; }
        }

        internal float Highest
        {
            get { return Math.Max(this.peaks[0], this.peaks[1]); }
        }
    }

    public class AudioMeterInformation
    {
        private AudioMeterInformationChannels peakValues = new AudioMeterInformationChannels();

        public AudioMeterInformationChannels PeakValues
        {
            get { return this.peakValues; }
        }

        public float MasterPeakValue
        {
            // This is the higher of the two stored channel peaks, not a value read from the
            // device.
            get { return this.peakValues.Highest; }
        }
    }

    public class MMDevice
    {
        private AudioEndpointVolume audioEndpointVolume = new AudioEndpointVolume();
        private AudioMeterInformation audioMeterInformation = new AudioMeterInformation();

        public AudioEndpointVolume AudioEndpointVolume
        {
            get { return this.audioEndpointVolume; }
        }

        public AudioMeterInformation AudioMeterInformation
        {
            get { return this.audioMeterInformation; }
        }
    }

    public class MMDeviceEnumerator
    {
        private static readonly MMDevice defaultDevice = new MMDevice();

        /// <summary>
        /// Both arguments are ignored and one shared device is returned, unlike the library, which
        /// asks Windows for the current default endpoint.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role)
        {
            return defaultDevice;
        }
    }
}
