/*
 * Builds the song list from one config folder. LoadAll takes the .mid, .midi and .txt files in
 * file-name order and sends text files to ReadTxt and the rest to ReadMidi. It then orders each
 * song's notes by time. ReadMidi has ReadTrack gather tempo changes and note starts from every
 * track into two shared lists, as absolute ticks. It converts them to seconds only after all
 * tracks are read, because a tempo change in one track also times the others' notes. The byte
 * readers move one position passed by ref and throw InvalidDataException at a bound, which LoadAll
 * catches per file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace SimplePiano
{
    // 一首曲子：按时间排好序的音符表
    public class Song
    {
        public string Name;
        public List<NoteEvent> Notes = new List<NoteEvent>();
        /// <summary>
        /// Start time of the last note after sorting, not the end of its sound; 0 when the song has
        /// no notes.
        /// </summary>
        public float Duration;   // 最后一个音的时刻（秒）
    }

    // 一个音：距曲子开头的秒数 + MIDI 音高（60 = C4）
    public class NoteEvent
    {
        public float Time;
        public int Midi;
    }

    // 曲目目录：BepInEx/config/SimplePiano/Songs 下的 .mid / .midi / .txt
    public static class Songs
    {
        public static string FolderPath { get { return Path.Combine(Paths.ConfigPath, "SimplePiano", "Songs"); } }

        static void Warn(string s) { if (Plugin.Log != null) Plugin.Log.LogWarning(s); }

        // 读取目录里的全部曲目（按文件名排序）；某个文件读不了只跳过它
        public static List<Song> LoadAll()
        {
            List<Song> songs = new List<Song>();
            string[] files;
            try
            {
                string dir = FolderPath;
                // Creates the folder when it is missing, so a first run gives an empty list
                // instead of a warning; an existing folder is left as is.
                Directory.CreateDirectory(dir);
                files = Directory.GetFiles(dir);
            }
            catch (Exception e)
            {
                Warn("[钢琴] 曲目目录无法读取: " + e.Message);
                return songs;
            }
            // Ordinal comparison of the bare file names keeps the order independent of culture;
            // upper case sorts first, so "B.mid" comes before "a.txt".
            Array.Sort(files, (a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
            foreach (string path in files)
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".mid" && ext != ".midi" && ext != ".txt") continue;
                string file = Path.GetFileName(path);
                try
                {
                    List<NoteEvent> notes = ext == ".txt" ? ReadTxt(path, file) : ReadMidi(File.ReadAllBytes(path));
                    Song song = new Song();
                    // The name drops the extension, so "a.mid" and "a.txt" both give a song named
                    // "a".
                    song.Name = Path.GetFileNameWithoutExtension(path);
                    song.Notes = notes.OrderBy(n => n.Time).ToList();   // OrderBy 是稳定排序
                    song.Duration = song.Notes.Count > 0 ? song.Notes[song.Notes.Count - 1].Time : 0f;
                    songs.Add(song);
                }
                catch (Exception e)
                {
                    Warn("[钢琴] 曲目 " + file + " 读取失败，已跳过: " + e.Message);
                }
            }
            return songs;
        }

        // 文本曲谱：每行 "<秒> <音> [<音> ...]"，音可以是 MIDI 数字或 C4 / C#4 这样的音名
        static List<NoteEvent> ReadTxt(string path, string file)
        {
            List<NoteEvent> notes = new List<NoteEvent>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                float t = 0f;
                // A line needs a time and at least one note. The time uses the invariant culture,
                // so "1.5" parses and "1,5" does not. It must be finite and not negative, which
                // also rejects NaN because NaN >= 0 is false.
                bool ok = parts.Length >= 2
                          && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                          && t >= 0f && !float.IsInfinity(t);
                List<NoteEvent> lineNotes = new List<NoteEvent>();
                for (int k = 1; ok && k < parts.Length; k++)
                {
                    int midi;
                    if (!int.TryParse(parts[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out midi))
                        midi = Plugin.ParseNoteMidi(parts[k]);
                    if (midi < 0 || midi > 127) { ok = false; break; }
                    NoteEvent ev = new NoteEvent();
                    ev.Time = t;
                    ev.Midi = midi;
                    lineNotes.Add(ev);
                }
                // A line counts whole or not at all: "2 60 64" adds two notes at 2 s, but one bad
                // token drops the line's other notes too; the warning counts lines from 1.
                if (ok) notes.AddRange(lineNotes);
                else Warn("[钢琴] 曲目 " + file + " 第 " + (i + 1) + " 行无法解析，已跳过");
            }
            return notes;
        }

        // 标准 MIDI 文件（格式 0/1）：合并所有轨的速度变化，把音符的 tick 换算成秒；鼓轨（通道 10）不要
        static List<NoteEvent> ReadMidi(byte[] d)
        {
            int p = 0;
            if (ReadBE(d, ref p, 4) != 0x4D546864) throw new InvalidDataException("不是 MIDI 文件（缺少 MThd）");
            int hdrLen = ReadBE(d, ref p, 4);
            int format = ReadBE(d, ref p, 2);
            int ntracks = ReadBE(d, ref p, 2);
            int division = ReadBE(d, ref p, 2);
            if (hdrLen < 6 || hdrLen - 6 > d.Length - p) throw new InvalidDataException("MThd 长度错误");
            if (format > 1) throw new InvalidDataException("不支持的 MIDI 格式 " + format);
            p += hdrLen - 6;

            List<KeyValuePair<long, int>> tempos = new List<KeyValuePair<long, int>>();   // (tick, 每四分音符微秒数)
            List<KeyValuePair<long, int>> raw = new List<KeyValuePair<long, int>>();      // (tick, MIDI 音高)
            for (int found = 0; found < ntracks; )
            {
                int id = ReadBE(d, ref p, 4);
                int len = ReadBE(d, ref p, 4);
                // A length with its top bit set reads as negative and is rejected; comparing with
                // d.Length - p avoids overflowing p + len.
                if (len < 0 || len > d.Length - p) throw new InvalidDataException("数据被截断");
                if (id == 0x4D54726B) { ReadTrack(d, p, p + len, tempos, raw); found++; }   // "MTrk"
                p += len;   // 未知块按长度跳过
            }

            // 换算成秒：SMPTE（高字节为负的每秒帧数，低字节为每帧 tick 数）与速度无关；
            // 否则 division 是每四分音符 tick 数，沿合并后的速度表逐段累加（默认 120 bpm）
            bool smpte = (division & 0x8000) != 0;
            // The high byte as a signed byte, negated: division 0xE728 has high byte 0xE7, which
            // is -25, so 25 frames per second. Its low byte 0x28 gives 40 ticks per frame, so
            // there are 1000 ticks per second.
            int fps = -(sbyte)(division >> 8);
            if (smpte ? (fps <= 0 || (division & 0xFF) == 0) : division == 0) throw new InvalidDataException("division 错误");
            // The stable sort keeps tempo changes at the same tick in track order, and the loop
            // below applies them in turn, so the last one read is the one in force.
            List<KeyValuePair<long, int>> map = tempos.OrderBy(x => x.Key).ToList();
            List<NoteEvent> notes = new List<NoteEvent>();
            foreach (KeyValuePair<long, int> n in raw)
            {
                double sec = 0;
                // Frame-rate code 29 is taken as 29.97; with 25 fps and 40 ticks per frame, tick
                // 1000 falls at 1 s.
                if (smpte) sec = n.Key / ((fps == 29 ? 29.97 : fps) * (division & 0xFF));
                else
                {
                    long at = 0;
                    int us = 500000;
                    // Adds up the seconds of each tempo segment before the note, starting at 120
                    // bpm. With division 480, tempo 500000 at tick 0 and 250000 at tick 960, a
                    // note at tick 1440 gets 960 × 0.5 / 480 = 1 s plus 480 × 0.25 / 480 = 0.125
                    // s, so 1.125 s. The map is walked from its start for every note.
                    for (int i = 0; i < map.Count && map[i].Key <= n.Key; i++)
                    {
                        sec += (map[i].Key - at) * (us / 1000000.0) / division;
                        at = map[i].Key;
                        us = map[i].Value;
                    }
                    sec += (n.Key - at) * (us / 1000000.0) / division;
                }
                NoteEvent ev = new NoteEvent();
                ev.Time = (float)sec;
                ev.Midi = n.Value;
                notes.Add(ev);
            }
            return notes;
        }

        // 读一个 MTrk 块的事件：记下速度变化和音符（绝对 tick）
        static void ReadTrack(byte[] d, int p, int end, List<KeyValuePair<long, int>> tempos, List<KeyValuePair<long, int>> raw)
        {
            long tick = 0;
            int status = 0;
            while (p < end)
            {
                tick += ReadVlq(d, ref p, end);
                int b = ReadByte(d, ref p, end);
                if (b == 0xFF || b == 0xF0 || b == 0xF7)
                {
                    // 元事件 FF type len data / 系统独占 F0|F7 len data：只取速度 FF 51，其余跳过
                    int type = b == 0xFF ? ReadByte(d, ref p, end) : -1;
                    int len = ReadVlq(d, ref p, end);
                    if (len > end - p) throw new InvalidDataException("数据被截断");
                    if (type == 0x51 && len >= 3) tempos.Add(new KeyValuePair<long, int>(tick, (d[p] << 16) | (d[p + 1] << 8) | d[p + 2]));
                    p += len;
                    if (type == 0x2F) break;   // 轨道结束
                    continue;
                }
                if (b >= 0x80) status = b;
                else if (status == 0) throw new InvalidDataException("缺少状态字节");
                else p--;   // running status：这个字节是数据，退回去重读
                int kind = status & 0xF0;
                if (kind == 0xF0) throw new InvalidDataException("无效的状态字节");
                int d1 = ReadByte(d, ref p, end);
                int d2 = (kind == 0xC0 || kind == 0xD0) ? 0 : ReadByte(d, ref p, end);
                // Only note-on messages with a non-zero velocity are kept, since velocity 0 means
                // note off; channel nibble 9 is channel 10. Note-offs are never recorded, so a
                // note is only its start time.
                if (kind == 0x90 && d2 > 0 && (status & 0x0F) != 9) raw.Add(new KeyValuePair<long, int>(tick, d1));
            }
        }

        static int ReadByte(byte[] d, ref int p, int end)
        {
            if (p >= end) throw new InvalidDataException("数据被截断");
            return d[p++];
        }

        // 变长数（最多 4 字节）
        static int ReadVlq(byte[] d, ref int p, int end)
        {
            int v = 0;
            for (int i = 0; i < 4; i++)
            {
                int b = ReadByte(d, ref p, end);
                // Seven bits per byte, with the high bit set while more bytes follow: 0x81 0x00
                // gives 128, and the four-byte limit caps the value at 0x0FFFFFFF.
                v = (v << 7) | (b & 0x7F);
                if ((b & 0x80) == 0) return v;
            }
            throw new InvalidDataException("变长数过长");
        }

        static int ReadBE(byte[] d, ref int p, int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | ReadByte(d, ref p, d.Length);
            return v;
        }
    }
}
