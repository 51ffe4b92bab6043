// Stand-in for the NAudio.Vorbis package, which no registry here serves: an NAudio WaveStream
// over NVorbis.VorbisReader, giving 32-bit float samples, with only the members this program calls.
using System;
using NAudio.Wave;

namespace NAudio.Vorbis
{
    public class VorbisWaveReader : WaveStream
    {
        private readonly NVorbis.VorbisReader reader;
        private readonly WaveFormat waveFormat;
        private float[] samples = new float[0];

        public VorbisWaveReader(string fileName)
        {
            reader = new NVorbis.VorbisReader(fileName);
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => reader.TotalSamples * waveFormat.BlockAlign;

        public override long Position
        {
            get => reader.SamplePosition * waveFormat.BlockAlign;
            set => reader.SamplePosition = value / waveFormat.BlockAlign;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int wanted = count / waveFormat.BlockAlign * reader.Channels;
            if (samples.Length < wanted)
            {
                samples = new float[wanted];
            }
            int read = reader.ReadSamples(samples, 0, wanted);
            Buffer.BlockCopy(samples, 0, buffer, offset, read * sizeof(float));
            return read * sizeof(float);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                reader.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
