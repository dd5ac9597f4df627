// Stand-in for Plugin.SimpleAudioPlayer (not the real library): no speaker here; playing a loaded sound is reported
// on the phone's screen with its size.
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new SimpleAudioPlayerImplementation();
    }

    sealed class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        byte[] sound;

        public bool Load(Stream audioStream)
        {
            sound = null;
            if (audioStream == null) return false;
            var copy = new MemoryStream();
            audioStream.CopyTo(copy);
            sound = copy.ToArray();
            return true;
        }

        public void Play()
        {
            if (sound != null) Phone.Hardware.Report("sound: played " + sound.Length + " bytes");
        }
    }
}
