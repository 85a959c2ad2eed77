// Own small MP4 (ISO BMFF) reader and writer behind the MediaExtractor, MediaMuxer and MediaMetadataRetriever stand-ins.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Android.Media
{
    internal sealed class Mp4Sample
    {
        public long Offset, Dts, Cts;
        public int Size;
        public bool Sync;
    }

    internal sealed class Mp4Track
    {
        public string Handler;
        public int Timescale;
        public long Duration;
        public int[] Matrix = { 0x10000, 0, 0, 0, 0x10000, 0, 0, 0, 0x40000000 };
        public byte[] SampleEntry;
        public List<Mp4Sample> Samples = new List<Mp4Sample>();

        public string Fourcc => Encoding.ASCII.GetString(SampleEntry, 4, 4);
        public bool IsVideo => Handler == "vide";
        public long ToUs(long ticks) => ticks * 1000000 / Timescale;
        public long DurationUs => ToUs(Duration);

        public int Rotation => (Matrix[0], Matrix[1], Matrix[3], Matrix[4]) switch
        {
            (0, 0x10000, -0x10000, 0) => 90,
            (-0x10000, 0, 0, -0x10000) => 180,
            (0, -0x10000, 0x10000, 0) => 270,
            _ => 0
        };

        public static int[] RotationMatrix(int degrees)
        {
            var (a, b) = degrees switch { 90 => (0, 0x10000), 180 => (-0x10000, 0), 270 => (0, -0x10000), _ => (0x10000, 0) };
            return new[] { a, b, 0, -b, a, 0, 0, 0, 0x40000000 };
        }
    }

    /// <summary>Reads the track and sample tables of an MP4 file (edit lists are not applied).</summary>
    internal sealed class Mp4File
    {
        static readonly DateTime Epoch1904 = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public readonly string Path;
        public readonly List<Mp4Track> Tracks = new List<Mp4Track>();
        public int Timescale;
        public long Duration;
        public DateTime CreationTime;
        public float? CaptureFps;

        public long DurationUs => Duration * 1000000 / Timescale;

        public Mp4File(string path)
        {
            Path = path;
            byte[] moov = null;
            using (var fs = File.OpenRead(path))
            {
                var head = new byte[16];
                while (fs.Position + 8 <= fs.Length)
                {
                    long start = fs.Position;
                    fs.ReadExactly(head, 0, 8);
                    long size = BinaryPrimitives.ReadUInt32BigEndian(head);
                    string type = Encoding.ASCII.GetString(head, 4, 4);
                    if (start == 0 && type != "ftyp" && type != "moov" && type != "mdat" && type != "free") throw new InvalidDataException("not an MP4 file");
                    int header = 8;
                    if (size == 1) { fs.ReadExactly(head, 8, 8); size = BinaryPrimitives.ReadInt64BigEndian(head.AsSpan(8)); header = 16; }
                    else if (size == 0) size = fs.Length - start;
                    if (size < header || start + size > fs.Length) throw new InvalidDataException("bad box size");
                    if (type == "moov")
                    {
                        moov = new byte[size - header];
                        fs.ReadExactly(moov);
                    }
                    fs.Position = start + size;
                }
            }
            if (moov == null) throw new InvalidDataException("no moov box");
            ParseBoxes(moov, 0, moov.Length, null);
            if (Tracks.Count == 0) throw new InvalidDataException("no tracks");
        }

        static IEnumerable<(string Type, int Start, int End)> Boxes(byte[] b, int pos, int end)
        {
            while (pos + 8 <= end)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(pos));
                string type = Encoding.ASCII.GetString(b, pos + 4, 4);
                int header = 8;
                if (size == 1) { size = BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(pos + 8)); header = 16; }
                else if (size == 0) size = end - pos;
                if (size < header || pos + size > end) throw new InvalidDataException("bad box " + type);
                yield return (type, pos + header, (int) (pos + size));
                pos += (int) size;
            }
        }

        static uint U32(byte[] b, int p) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
        static int I32(byte[] b, int p) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(p));
        static long U64(byte[] b, int p) => BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(p));

        void ParseBoxes(byte[] b, int pos, int end, Mp4Track track)
        {
            var tables = new Dictionary<string, (int Start, int End)>();
            List<string> metaKeys = null;
            foreach (var (type, s, e) in Boxes(b, pos, end))
            {
                int v = b[s];
                switch (type)
                {
                    case "trak":
                        var t = new Mp4Track();
                        ParseBoxes(b, s, e, t);
                        if (t.SampleEntry != null) Tracks.Add(t);
                        break;
                    case "mdia": case "minf": case "udta":
                        ParseBoxes(b, s, e, track);
                        break;
                    case "stbl":
                        foreach (var box in Boxes(b, s, e)) tables[box.Type] = (box.Start, box.End);
                        BuildSamples(b, tables, track);
                        break;
                    case "meta":
                        // Android keeps the capture frame rate as an mdta key "com.android.capture.fps" (a float in ilst).
                        int ms = s + (U32(b, s) == 0 ? 4 : 0);
                        foreach (var (mt, mts, mte) in Boxes(b, ms, e))
                        {
                            if (mt == "keys")
                            {
                                metaKeys = new List<string>();
                                foreach (var k in Boxes(b, mts + 8, mte)) metaKeys.Add(Encoding.ASCII.GetString(b, k.Start, k.End - k.Start));
                            }
                            else if (mt == "ilst" && metaKeys != null)
                                foreach (var item in Boxes(b, mts, mte))
                                {
                                    int index = (int) U32(b, item.Start - 4) - 1;
                                    if (index >= 0 && index < metaKeys.Count && metaKeys[index] == "com.android.capture.fps")
                                        foreach (var d in Boxes(b, item.Start, item.End))
                                            if (d.Type == "data") CaptureFps = BitConverter.Int32BitsToSingle(I32(b, d.Start + 8));
                                }
                        }
                        break;
                    case "mvhd":
                        CreationTime = Epoch1904.AddSeconds(v == 1 ? U64(b, s + 4) : U32(b, s + 4));
                        Timescale = (int) U32(b, s + (v == 1 ? 20 : 12));
                        Duration = v == 1 ? U64(b, s + 24) : U32(b, s + 16);
                        break;
                    case "tkhd":
                        int mp = s + (v == 1 ? 52 : 40);
                        for (int i = 0; i < 9; i++) track.Matrix[i] = I32(b, mp + 4 * i);
                        break;
                    case "mdhd":
                        track.Timescale = (int) U32(b, s + (v == 1 ? 20 : 12));
                        track.Duration = v == 1 ? U64(b, s + 24) : U32(b, s + 16);
                        break;
                    case "hdlr":
                        track.Handler = Encoding.ASCII.GetString(b, s + 8, 4);
                        break;
                }
            }
        }

        static void BuildSamples(byte[] b, Dictionary<string, (int Start, int End)> t, Mp4Track track)
        {
            var stsd = t["stsd"];
            track.SampleEntry = b[(stsd.Start + 8)..(stsd.Start + 8 + (int) U32(b, stsd.Start + 8))];
            var stsz = t["stsz"].Start;
            int count = (int) U32(b, stsz + 8), uniform = (int) U32(b, stsz + 4);
            var samples = track.Samples;
            for (int i = 0; i < count; i++)
                samples.Add(new Mp4Sample { Size = uniform != 0 ? uniform : (int) U32(b, stsz + 12 + 4 * i), Sync = !t.ContainsKey("stss") });

            long dts = 0;
            int n = 0, p = t["stts"].Start;
            for (int e = (int) U32(b, p + 4), i = 0; i < e; i++)
                for (uint k = 0, c = U32(b, p + 8 + 8 * i), d = U32(b, p + 12 + 8 * i); k < c && n < count; k++, dts += d)
                    samples[n].Dts = samples[n++].Cts = dts;
            if (t.TryGetValue("ctts", out var ctts))
            {
                n = 0;
                for (int e = (int) U32(b, ctts.Start + 4), i = 0; i < e; i++)
                    for (uint k = 0, c = U32(b, ctts.Start + 8 + 8 * i); k < c && n < count; k++, n++)
                        samples[n].Cts = samples[n].Dts + I32(b, ctts.Start + 12 + 8 * i);
            }
            if (t.TryGetValue("stss", out var stss))
                for (int e = (int) U32(b, stss.Start + 4), i = 0; i < e; i++) samples[(int) U32(b, stss.Start + 8 + 4 * i) - 1].Sync = true;

            bool co64 = t.ContainsKey("co64");
            var stco = co64 ? t["co64"].Start : t["stco"].Start;
            int chunks = (int) U32(b, stco + 4), stsc = t["stsc"].Start, entries = (int) U32(b, stsc + 4);
            n = 0;
            for (int e = 0; e < entries; e++)
            {
                int first = (int) U32(b, stsc + 8 + 12 * e) - 1, perChunk = (int) U32(b, stsc + 12 + 12 * e);
                int last = e + 1 < entries ? (int) U32(b, stsc + 20 + 12 * e) - 1 : chunks;
                for (int c = first; c < last; c++)
                {
                    long offset = co64 ? U64(b, stco + 8 + 8 * c) : U32(b, stco + 8 + 4 * c);
                    for (int k = 0; k < perChunk && n < count; k++, n++)
                    {
                        samples[n].Offset = offset;
                        offset += samples[n].Size;
                    }
                }
            }
        }
    }

    /// <summary>Writes samples into mdat as they come (one sample per chunk) and the moov box on Finish.</summary>
    internal sealed class Mp4Writer
    {
        sealed class Track
        {
            public Mp4Track Info;
            public int Width, Height;
            public readonly List<(long Offset, int Size, long TimeUs, bool Sync)> Samples = new List<(long, int, long, bool)>();
        }

        readonly FileStream file;
        readonly List<Track> tracks = new List<Track>();
        long mdatStart;

        public Mp4Writer(string path) { file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite); }

        public int AddTrack(bool video, byte[] sampleEntry, int timescale, int width, int height)
        {
            tracks.Add(new Track { Info = new Mp4Track { Handler = video ? "vide" : "soun", SampleEntry = sampleEntry, Timescale = timescale }, Width = width, Height = height });
            return tracks.Count - 1;
        }

        public void Begin()
        {
            var ftyp = new BoxWriter();
            ftyp.Ascii("isom").U32(512).Ascii("isomiso2avc1mp41");
            file.Write(ftyp.Box("ftyp"));
            mdatStart = file.Position;
            file.Write(new byte[] { 0, 0, 0, 1, (byte) 'm', (byte) 'd', (byte) 'a', (byte) 't', 0, 0, 0, 0, 0, 0, 0, 0 });
        }

        public void Write(int track, ReadOnlySpan<byte> data, long timeUs, bool sync)
        {
            tracks[track].Samples.Add((file.Position, data.Length, timeUs, sync));
            file.Write(data);
        }

        public void Finish(int rotation)
        {
            long end = file.Position;
            file.Position = mdatStart + 8;
            var size = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(size, end - mdatStart);
            file.Write(size);
            file.Position = end;
            bool large = end > uint.MaxValue;
            long shift = Math.Min(0, tracks.SelectMany(t => t.Samples).Select(x => x.TimeUs).DefaultIfEmpty().Min());
            var built = tracks.Select(t => (Track: t, Tables: Tables(t, large, shift))).ToList();
            long movieDuration = built.Max(x => x.Track.Info.DurationUs) / 1000;
            uint now = (uint) (DateTime.UtcNow - new DateTime(1904, 1, 1)).TotalSeconds;

            var moov = new BoxWriter();
            moov.Raw(new BoxWriter().U32(0).U32(now).U32(now).U32(1000).U32((uint) movieDuration).U32(0x10000).U16(0x100).Zeros(10)
                .Matrix(Mp4Track.RotationMatrix(0)).Zeros(24).U32((uint) tracks.Count + 1).Box("mvhd"));
            for (int i = 0; i < built.Count; i++)
            {
                var (t, stbl) = built[i];
                var info = t.Info;
                var tkhd = new BoxWriter().U32(3).U32(now).U32(now).U32((uint) i + 1).U32(0)
                    .U32((uint) (info.DurationUs / 1000)).Zeros(8).U16(0).U16(info.IsVideo ? 0 : 1).U16(info.IsVideo ? 0 : 0x100).U16(0)
                    .Matrix(info.IsVideo ? Mp4Track.RotationMatrix(rotation) : Mp4Track.RotationMatrix(0))
                    .U32((uint) t.Width << 16).U32((uint) t.Height << 16).Box("tkhd");
                var mdhd = new BoxWriter().U32(0).U32(now).U32(now).U32((uint) info.Timescale).U32((uint) info.Duration).U16(0x55c4).U16(0).Box("mdhd");
                var hdlr = new BoxWriter().U32(0).U32(0).Ascii(info.Handler).Zeros(12).Ascii(info.IsVideo ? "VideoHandle\0" : "SoundHandle\0").Box("hdlr");
                var mhd = info.IsVideo ? new BoxWriter().U32(1).Zeros(8).Box("vmhd") : new BoxWriter().U32(0).Zeros(4).Box("smhd");
                var dinf = new BoxWriter().Raw(new BoxWriter().U32(0).U32(1).Raw(new BoxWriter().U32(1).Box("url ")).Box("dref")).Box("dinf");
                var minf = new BoxWriter().Raw(mhd).Raw(dinf).Raw(stbl).Box("minf");
                var mdia = new BoxWriter().Raw(mdhd).Raw(hdlr).Raw(minf).Box("mdia");
                moov.Raw(new BoxWriter().Raw(tkhd).Raw(mdia).Box("trak"));
            }
            file.Write(moov.Box("moov"));
            file.Dispose();
        }

        public void Abandon() => file.Dispose();

        // Decoding times are the sorted presentation times; ctts (version 1, signed) carries the difference.
        static byte[] Tables(Track t, bool large, long shift)
        {
            var info = t.Info;
            var s = t.Samples;
            long Ticks(long us) => (long) Math.Round(us * (double) info.Timescale / 1000000);
            var pts = s.Select(x => Ticks(x.TimeUs - shift)).ToArray();
            var dts = pts.OrderBy(x => x).ToArray();
            var deltas = new long[s.Count];
            for (int i = 0; i + 1 < s.Count; i++) deltas[i] = dts[i + 1] - dts[i];
            if (s.Count > 0) deltas[^1] = s.Count > 1 ? deltas[^2] : 0;
            info.Duration = deltas.Sum();

            var stbl = new BoxWriter();
            stbl.Raw(new BoxWriter().U32(0).U32(1).Raw(info.SampleEntry).Box("stsd"));
            stbl.Raw(RunLength(deltas, "stts", 0));
            var offsets = Enumerable.Range(0, s.Count).Select(i => pts[i] - dts[i] + dts[0]).ToArray();
            if (offsets.Any(o => o != 0)) stbl.Raw(RunLength(offsets, "ctts", 1));
            if (s.Any(x => !x.Sync))
            {
                var syncs = Enumerable.Range(0, s.Count).Where(i => s[i].Sync).ToList();
                var stss = new BoxWriter().U32(0).U32((uint) syncs.Count);
                foreach (var i in syncs) stss.U32((uint) i + 1);
                stbl.Raw(stss.Box("stss"));
            }
            var stsz = new BoxWriter().U32(0).U32(0).U32((uint) s.Count);
            foreach (var x in s) stsz.U32((uint) x.Size);
            stbl.Raw(stsz.Box("stsz"));
            stbl.Raw(new BoxWriter().U32(0).U32(1).U32(1).U32(1).U32(1).Box("stsc"));
            var stco = new BoxWriter().U32(0).U32((uint) s.Count);
            foreach (var x in s) { if (large) stco.U64(x.Offset); else stco.U32((uint) x.Offset); }
            stbl.Raw(stco.Box(large ? "co64" : "stco"));
            return stbl.Box("stbl");
        }

        static byte[] RunLength(long[] values, string type, int version)
        {
            var runs = new List<(uint Count, long Value)>();
            foreach (var v in values)
                if (runs.Count > 0 && runs[^1].Value == v) runs[^1] = (runs[^1].Count + 1, v);
                else runs.Add((1, v));
            var w = new BoxWriter().U32((uint) version << 24).U32((uint) runs.Count);
            foreach (var (c, v) in runs) w.U32(c).U32((uint) v);
            return w.Box(type);
        }
    }

    internal sealed class BoxWriter
    {
        readonly MemoryStream ms = new MemoryStream();

        public BoxWriter U16(int v) { ms.WriteByte((byte) (v >> 8)); ms.WriteByte((byte) v); return this; }
        public BoxWriter U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); ms.Write(b); return this; }
        public BoxWriter U64(long v) => U32((uint) (v >> 32)).U32((uint) v);
        public BoxWriter Ascii(string s) { ms.Write(Encoding.ASCII.GetBytes(s)); return this; }
        public BoxWriter Zeros(int n) { ms.Write(new byte[n]); return this; }
        public BoxWriter Raw(byte[] b) { ms.Write(b); return this; }
        public BoxWriter Matrix(int[] m) { foreach (var v in m) U32((uint) v); return this; }

        public byte[] Box(string type)
        {
            var body = ms.ToArray();
            return new BoxWriter().U32((uint) body.Length + 8).Ascii(type).Raw(body).ms.ToArray();
        }
    }
}
