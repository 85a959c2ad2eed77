// Stand-in for Android.Media.MediaExtractor: reads tracks and samples with the own MP4 reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Media
{
    public sealed class MediaExtractor : Java.Lang.Object
    {
        Mp4File mp4;
        FileStream data;
        readonly SortedSet<int> selected = new SortedSet<int>();
        int[] next;

        public void SetDataSource(string path)
        {
            try { mp4 = new Mp4File(path); }
            catch (Exception e)
            {
                throw new Java.IO.IOException("Failed to instantiate extractor: " + e.Message);
            }
            data = File.OpenRead(path);
            next = new int[mp4.Tracks.Count];
        }

        public int TrackCount => mp4.Tracks.Count;

        public MediaFormat GetTrackFormat(int index) => Format(mp4.Tracks[index]);

        internal static MediaFormat Format(Mp4Track t)
        {
            var format = new MediaFormat { SampleEntry = t.SampleEntry, Timescale = t.Timescale };
            format.Set(MediaFormat.KeyMime, t.Fourcc switch
            {
                "avc1" or "avc3" => "video/avc",
                "hvc1" or "hev1" => "video/hevc",
                "mp4a" => "audio/mp4a-latm",
                _ => t.IsVideo ? "video/unknown" : "application/octet-stream"
            });
            if (t.IsVideo)
            {
                format.Set(MediaFormat.KeyWidth, t.SampleEntry[32] << 8 | t.SampleEntry[33]);
                format.Set(MediaFormat.KeyHeight, t.SampleEntry[34] << 8 | t.SampleEntry[35]);
                if (t.Duration > 0) format.Set(MediaFormat.KeyFrameRate, (int) Math.Round(t.Samples.Count * 1e6 / t.DurationUs));
            }
            if (t.Samples.Count > 0) format.Set(MediaFormat.KeyMaxInputSize, t.Samples.Max(s => s.Size));
            format.Set("durationUs", t.DurationUs);
            return format;
        }

        public void SelectTrack(int index) => selected.Add(index);

        Mp4Sample Current => SampleTrackIndex < 0 ? null : mp4.Tracks[SampleTrackIndex].Samples[next[SampleTrackIndex]];

        /// <summary>The selected track whose next sample decodes first (by decoding time).</summary>
        public int SampleTrackIndex
        {
            get
            {
                int best = -1;
                long bestUs = long.MaxValue;
                foreach (var i in selected)
                {
                    var t = mp4.Tracks[i];
                    if (next[i] >= t.Samples.Count) continue;
                    long us = t.ToUs(t.Samples[next[i]].Dts);
                    if (us < bestUs) { best = i; bestUs = us; }
                }
                return best;
            }
        }

        public long SampleTime => Current is { } s ? mp4.Tracks[SampleTrackIndex].ToUs(s.Cts) : -1;
        public long SampleSize => Current?.Size ?? -1;
        public MediaExtractorSampleFlags SampleFlags => Current is { Sync: true } ? MediaExtractorSampleFlags.Sync : MediaExtractorSampleFlags.None;

        public int ReadSampleData(Java.Nio.ByteBuffer byteBuf, int offset)
        {
            var s = Current;
            if (s == null)
            {
                byteBuf.Limit = offset;
                byteBuf.Position(offset);
                return -1;
            }
            if (offset + s.Size > byteBuf.Capacity) throw new ArgumentException("sample of " + s.Size + " bytes does not fit the buffer");
            data.Position = s.Offset;
            data.ReadExactly(byteBuf.Bytes, offset, s.Size);
            byteBuf.Limit = offset + s.Size;
            byteBuf.Position(offset);
            return s.Size;
        }

        public bool Advance()
        {
            int i = SampleTrackIndex;
            if (i < 0) return false;
            next[i]++;
            return SampleTrackIndex >= 0;
        }

        /// <summary>Moves every selected track to the sync sample at or before the time (PreviousSync).</summary>
        public void SeekTo(long timeUs, MediaExtractorSeekTo mode)
        {
            // The mode argument is never read, so every seek behaves as PreviousSync, and a time
            // before a track's first sync sample lands on that first sync sample. Android's
            // extractor also honours next-sync and closest-sync modes, which this enum does not
            // offer.
            foreach (var i in selected)
            {
                var t = mp4.Tracks[i];
                var syncs = Enumerable.Range(0, t.Samples.Count).Where(k => t.Samples[k].Sync).ToList();
                if (syncs.Count == 0) continue;
                next[i] = syncs.LastOrDefault(k => t.ToUs(t.Samples[k].Cts) <= timeUs, syncs[0]);
            }
        }

        public void Release()
        {
            data?.Dispose();
            data = null;
        }
    }
}

namespace Java.IO
{
    public partial class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }
}
