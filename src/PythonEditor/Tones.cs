using System;
using System.IO;
using System.Media;
using System.Text;

namespace PythonEditor
{
    // Short tones for the indentation report, made in memory so no sound file ships.
    internal static class Tones
    {
        private const int SampleRate = 22050;

        // A sine tone as a 16-bit mono WAV, played without waiting, so moving through the
        // code is never held up.
        internal static void Play(int frequency, int milliseconds)
        {
            int samples = SampleRate * milliseconds / 1000;
            // Mono's player leaves out the end of a sound that does not fill its buffer, so a
            // tenth of a second of silence follows the tone.
            int length = samples + SampleRate / 10;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.ASCII);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + length * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);              // PCM
            writer.Write((short)1);              // mono
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);        // bytes a second
            writer.Write((short)2);              // bytes a sample
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(length * 2);
            for (int i = 0; i < length; i++)
            {
                // A short fade at both ends keeps the tone from clicking.
                double fade = Math.Max(0, Math.Min(1.0, Math.Min(i, samples - i) / (SampleRate * 0.005)));
                writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / SampleRate) * 8000 * fade));
            }
            writer.Flush();
            stream.Position = 0;
            try { new SoundPlayer(stream).Play(); }
            catch (InvalidOperationException) { }
        }
    }
}
