/*
 * Merges one video track and one audio track from two MP4 files into a new file with the layout
 * ftyp, then moov, then a single mdat. The moov metadata is built in memory twice by CreateMovie:
 * the first pass measures its size, and the second pass runs after each chunk's output position is
 * known and fills in the co64 offsets. Chunks from both tracks are sorted into one shared list of
 * SampleBlock entries by start time. That list fixes the order of the chunk-offset tables and the
 * order in which media bytes are streamed from the two sources. The cancel delegate is called
 * between steps and inside copy loops, so it can only stop the work by throwing; any partly
 * written output is deleted on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security;
using System.Text;

//
// 本模块输出带 64 位块偏移的 QuickTime/MP4。
// 合并只改写 moov 小元数据、流写入大块媒体数据，不把完整视频载入内存。
//
namespace Feedback {
    // MP4 元数据与合并实现。时间线单位为源 movie timescale，偏移量表示实际文件位置。
    internal static class Mp4Boxes {
        // 写入网络字节序 32 位值。
        internal static void WriteUInt32(Stream output, long value) {
            byte[] bytes = new byte[4];
            PutUInt32(bytes, 0, value);
            output.Write(bytes, 0, 4);
        }

        // 写入 mdat 长度和块偏移使用的网络字节序 64 位值。
        internal static void WriteUInt64(Stream output, long value) {
            byte[] bytes = new byte[8];
            PutUInt64(bytes, 0, value);
            output.Write(bytes, 0, 8);
        }

        // 偏移越界时直接拒绝。
        internal static void PutUInt32(byte[] data, int offset, long value) {
            if (offset < 0 || data.Length - offset < 4) {
                throw BoxReader.InvalidMp4();
            }
            // Bytes are filled from the last index backwards, so the most significant byte comes
            // first, and only the low 32 bits survive; 0x01020304 becomes 01 02 03 04.
            for (int index = 3; index >= 0; index--) {
                data[offset + index] = (byte)value;
                value >>= 8;
            }
        }

        // 与 PutUInt32 相同，写入 8 字节。
        internal static void PutUInt64(byte[] data, int offset, long value) {
            if (offset < 0 || data.Length - offset < 8) {
                throw BoxReader.InvalidMp4();
            }
            // Same shape as PutUInt32 over 8 bytes; a negative long is written as its
            // two's-complement bit pattern.
            for (int index = 7; index >= 0; index--) {
                data[offset + index] = (byte)value;
                value >>= 8;
            }
        }

        // 空的部分直接跳过。
        private static void WriteBytes(Stream output, byte[] value) {
            if (value != null) {
                output.Write(value, 0, value.Length);
            }
        }

        private static void WriteAscii(Stream output, string text) {
            WriteBytes(output, Encoding.ASCII.GetBytes(text));
        }

        // 在内存中生成盒内容并返回字节数组。
        internal static byte[] CaptureToArray(Action<Stream> write) {
            // Lets nested boxes be built inside-out: a child is fully serialized and measured
            // before its parent's size header is written.
            using (MemoryStream stream = new MemoryStream()) {
                write(stream);
                return stream.ToArray();
            }
        }

        // boxType 保持 QuickTime 类型名；parts 只是同一子盒载荷的有序分段。
        internal static byte[] MakeBox(string boxType, params byte[][] parts) {
            return CaptureToArray(delegate(Stream output) {
                // The size starts at 8 for the 4-byte size field plus the 4-byte type. For
                // example, parts of 4 and 12 bytes give a box of 24 bytes.
                long size = 8;
                foreach (byte[] part in parts) {
                    if (part != null) {
                        size = BoxReader.CheckedAdd(size, part.Length);
                    }
                }
                // The size is written as a 32-bit field and the payload lives in byte arrays, so
                // anything over int.MaxValue is rejected rather than written in the 64-bit form.
                if (size > int.MaxValue) {
                    throw BoxReader.InvalidMp4();
                }
                WriteUInt32(output, size);
                WriteAscii(output, boxType);
                foreach (byte[] part in parts) {
                    WriteBytes(output, part);
                }
            });
        }

        // flags 的高 8 位即 FullBox 的版本号。
        internal static byte[] MakeFullBox(string boxType, int flags, Action<Stream> write) {
            return MakeBox(boxType, CaptureToArray(delegate(Stream output) {
                // The version byte and the 24 flag bits share one 32-bit word; 0x01000000 means
                // version 1 with no flags, and 1 means version 0 with flag bit 0 set.
                WriteUInt32(output, flags);
                write(output);
            }));
        }

        private static int GetFullBoxOffset(byte[] header) {
            if (header == null || header.Length < 8) {
                throw BoxReader.InvalidMp4();
            }
            // A size field of 1 means a 64-bit size follows the type, so the header is 16 bytes.
            // The returned offset points at the version byte.
            int headerSize = BoxReader.ReadUInt32(header, 0) == 1 ? 16 : 8;
            if (header.Length < headerSize) {
                throw BoxReader.InvalidMp4();
            }
            return headerSize;
        }

        // 读取 movie 头中的 timescale，并检查版本与容器范围。
        internal static long ReadTimescale(byte[] header) {
            int offset = GetFullBoxOffset(header);
            if (header.Length - offset < 4) {
                throw BoxReader.InvalidMp4();
            }
            // Only version 0 (32-bit times) and version 1 (64-bit times) layouts are handled.
            int version = header[offset];
            if (version > 1) {
                throw BoxReader.InvalidMp4();
            }
            // The value at this offset is the timescale field, after the creation and modification
            // times. Zero is rejected because it is used as a divisor in
            // ScaleTimestamp.
            long timescale = BoxReader.ReadUInt32(header, offset + (version == 1 ? 20 : 12));
            if (timescale == 0) {
                throw BoxReader.InvalidMp4();
            }
            return timescale;
        }

        // duration 位于 movie/track/media 头的固定位置。
        private static byte[] RewriteBoxDuration(byte[] source, string boxType, long duration, int trackId) {
            // Cloning keeps the parsed header untouched, which matters because CreateMovie runs
            // twice over the same tracks.
            byte[] output = (byte[])source.Clone();
            int offset = GetFullBoxOffset(output);
            if (output.Length - offset < 4) {
                throw BoxReader.InvalidMp4();
            }
            int version = output[offset];
            if (version > 1 || duration < 0) {
                throw BoxReader.InvalidMp4();
            }
            // Counted from the version byte: for tkhd, version 0 puts the duration after 4 bytes
            // of version/flags, two 4-byte times, the track ID and 4 reserved bytes (offset 20),
            // and version 1 widens the times to 8 bytes (offset 28). For mvhd and mdhd, duration
            // follows the timescale: offset 16 in version 0, 24 in version 1.
            int durationOffset = offset + (boxType == "tkhd" ? (version == 1 ? 28 : 20) : (version == 1 ? 24 : 16));
            if (version == 1) {
                PutUInt64(output, durationOffset, duration);
            } else {
                // A version 0 header has only a 32-bit duration field, so a larger value cannot be
                // stored without changing the box layout.
                if (duration > uint.MaxValue) {
                    throw new System.IO.IOException("媒体时长超过容器头范围，源文件已保留");
                }
                PutUInt32(output, durationOffset, duration);
            }
            if (boxType == "tkhd") {
                // tkhd 的轨道 ID 按合并后的轨道顺序重写。
                PutUInt32(output, offset + (version == 1 ? 20 : 12), trackId);
            }
            if (boxType == "mvhd") {
                // 合并后只有两条轨道，下一个可用轨道 ID 为 3。
                PutUInt32(output, output.Length - 4, 3);
            }
            return output;
        }

        // 时间表按运行长度编码保存。
        private static byte[] CreateSampleTimeBox(Mp4Track source, bool compositionOffsets, Action cancel) {
            bool trackHasOffsets = false;
            bool hasNegativeOffset = false;
            // Each run is a pair of sample count and value. The durations 512, 512, 512, 1024
            // become the runs [3, 512] and [1, 1024].
            List<long[]> runs = new List<long[]>();
            foreach (ChunkInfo chunk in source.Chunks) {
                cancel();
                for (int index = 0; index < chunk.SampleCount; index++) {
                    long value = compositionOffsets ? chunk.SampleCompositionOffsets[index] : chunk.SampleDurations[index];
                    trackHasOffsets |= value != 0;
                    hasNegativeOffset |= value < 0;
                    if (runs.Count > 0 && runs[runs.Count - 1][1] == value) {
                        runs[runs.Count - 1][0]++;
                    } else {
                        runs.Add(new long[] { 1, value });
                    }
                }
            }
            // 零偏移轨道完全省略 ctts 盒。
            if (compositionOffsets && !trackHasOffsets) {
                return null;
            }
            // Any negative composition offset switches the box to version 1, where entries are
            // read as signed; otherwise version 0 is used.
            return MakeFullBox(compositionOffsets ? "ctts" : "stts", hasNegativeOffset ? 0x01000000 : 0, delegate(Stream output) {
                WriteUInt32(output, runs.Count);
                foreach (long[] run in runs) {
                    // In version 1 every value must fit a signed 32-bit field. In version 0,
                    // WriteUInt32 keeps only the low 32 bits.
                    if (hasNegativeOffset && (run[1] < int.MinValue || run[1] > int.MaxValue)) {
                        throw BoxReader.InvalidMp4();
                    }
                    WriteUInt32(output, run[0]);
                    WriteUInt32(output, run[1]);
                }
            });
        }

        // 每个源块输出为一个 chunk；stsc 按相同样本数合并为运行记录。
        private static byte[] CreateSampleTable(Mp4Track source, List<SampleBlock> descriptors, Action cancel) {
            // The shared list is already in interleaved output order, so filtering keeps this
            // track's chunks in the order their bytes will appear in mdat. The 1-based chunk
            // numbers used by stsc therefore match the co64 entry order.
            List<SampleBlock> trackDescriptors = new List<SampleBlock>();
            foreach (SampleBlock descriptor in descriptors) {
                if (object.ReferenceEquals(descriptor.Track, source)) {
                    trackDescriptors.Add(descriptor);
                }
            }
            byte[] sampleSize = MakeFullBox("stsz", 0, delegate(Stream output) {
                // A default sample size of 0 means a per-sample size list follows, one entry per
                // byte count in chunk order.
                WriteUInt32(output, 0);
                WriteUInt32(output, source.SampleCount);
                foreach (ChunkInfo chunk in source.Chunks) {
                    cancel();
                    foreach (int byteCount in chunk.ByteCounts) {
                        WriteUInt32(output, byteCount);
                    }
                }
            });
            byte[] chunkOffset = MakeFullBox("co64", 0, delegate(Stream output) {
                WriteUInt32(output, trackDescriptors.Count);
                foreach (SampleBlock descriptor in trackDescriptors) {
                    WriteUInt64(output, descriptor.DataOffset);
                }
            });
            // stsc 只写入本轨道的逻辑块计数。
            List<int[]> chunkRuns = new List<int[]>();
            // Starting at -1 forces the first chunk to open a run. Chunk sample counts 10, 10, 8
            // give the runs (1, 10) and (3, 8): chunks from 1 onward hold 10 samples and chunks
            // from 3 onward hold 8.
            int previousCount = -1;
            for (int index = 0; index < trackDescriptors.Count; index++) {
                int count = trackDescriptors[index].Chunk.SampleCount;
                if (count != previousCount) {
                    chunkRuns.Add(new int[] { index + 1, count });
                    previousCount = count;
                }
            }
            byte[] sampleToChunk = MakeFullBox("stsc", 0, delegate(Stream output) {
                WriteUInt32(output, chunkRuns.Count);
                foreach (int[] run in chunkRuns) {
                    WriteUInt32(output, run[0]);
                    WriteUInt32(output, run[1]);
                    // Every run points at sample description 1, the single entry carried in
                    // source.Description.
                    WriteUInt32(output, 1);
                }
            });
            byte[] syncSamples = null;
            if (source.Handler == "vide") {
                int syncCount = 0;
                foreach (ChunkInfo chunk in source.Chunks) {
                    foreach (int flags in chunk.SampleFlags) {
                        // A sample whose flags have bit 0x00010000 set is left out; every other
                        // sample is counted as a sync sample. The count must match the entries
                        // written below.
                        if ((flags & 0x00010000) == 0) {
                            syncCount++;
                        }
                    }
                }
                syncSamples = MakeFullBox("stss", 0, delegate(Stream output) {
                    WriteUInt32(output, syncCount);
                    int sample = 0;
                    foreach (ChunkInfo chunk in source.Chunks) {
                        cancel();
                        foreach (int flags in chunk.SampleFlags) {
                            // Sample numbers are 1-based because the counter is incremented before
                            // the test; the first sample of the track is number 1.
                            sample++;
                            if ((flags & 0x00010000) == 0) {
                                WriteUInt32(output, sample);
                            }
                        }
                    }
                });
            }
            // MakeBox skips null parts, so an all-zero ctts and the stss for non-video tracks
            // simply drop out of stbl.
            return MakeBox("stbl", source.Description, CreateSampleTimeBox(source, false, cancel), CreateSampleTimeBox(source, true, cancel), sampleToChunk, sampleSize, chunkOffset, syncSamples);
        }

        // 向上取整到输出刻度；时长为负或刻度不为正时拒绝。
        internal static long ScaleTimestamp(long duration, long sourceTimescale, long outputTimescale) {
            if (duration < 0 || sourceTimescale <= 0 || outputTimescale <= 0) {
                throw BoxReader.InvalidMp4();
            }
            BigInteger remainder;
            // Rounds up. For example, 1001 units at timescale 30000 converted to 600 gives 600600
            // / 30000 = 20 remainder 600, so the result is 21. BigInteger keeps the product from
            // overflowing.
            BigInteger value = BigInteger.DivRem(new BigInteger(duration) * outputTimescale, sourceTimescale, out remainder);
            if (!remainder.IsZero) {
                value++;
            }
            if (value > long.MaxValue) {
                throw BoxReader.InvalidMp4();
            }
            return (long)value;
        }

        // 编辑列表的段时长换算到输出 movie 刻度；末尾零时长段以剩余媒体时长补齐。
        internal static byte[] ApplyEditList(Mp4Track source, long outputTimescale) {
            if (source.EditBox == null) {
                return null;
            }
            byte[] output = (byte[])source.EditBox.Clone();
            // Only the edts header size is taken here; its child boxes start right after it.
            int offset = GetFullBoxOffset(output);
            long movieTimescale = ReadTimescale(source.MovieHeader);
            while (offset + 8 <= output.Length) {
                long size = BoxReader.ReadUInt32(output, offset);
                int headerSize = 8;
                if (size == 1) {
                    size = BoxReader.ReadUInt64(output, offset + 8);
                    headerSize = 16;
                }
                // Each child box must be at least as long as its own header and must end inside
                // the edit box, or the walk is rejected.
                if (size < headerSize || size > output.Length - offset) {
                    throw BoxReader.InvalidMp4();
                }
                if (Encoding.ASCII.GetString(output, offset + 4, 4) == "elst") {
                    int listOffset = offset + headerSize;
                    if (listOffset + 8 > offset + size) {
                        throw BoxReader.InvalidMp4();
                    }
                    int version = output[listOffset];
                    if (version > 1) {
                        throw BoxReader.InvalidMp4();
                    }
                    // Entries hold a segment duration, a media time and a rate. Version 0 uses
                    // 4+4+4 bytes and version 1 uses 8+8+4.
                    int entrySize = version == 1 ? 20 : 12;
                    long entryCount = BoxReader.ReadUInt32(output, listOffset + 4);
                    // The entry count is capped, and the declared entries must exactly fill the
                    // elst box, so later offsets cannot run past it.
                    if (entryCount > 1024 || listOffset + 8 + entryCount * entrySize != offset + size) {
                        throw BoxReader.InvalidMp4();
                    }
                    for (int index = 0; index < entryCount; index++) {
                        int entry = listOffset + 8 + index * entrySize;
                        long trackDuration = version == 1 ? BoxReader.ReadUInt64(output, entry) : BoxReader.ReadUInt32(output, entry);
                        if (trackDuration == 0) {
                            // The version 0 media time is cast to int so it is read as signed;
                            // negative values are rejected on the next line.
                            long mediaTime = version == 1 ? BoxReader.ReadInt64(output, entry + 8) : (int)BoxReader.ReadUInt32(output, entry + 4);
                            // A zero-duration entry is accepted only as the last entry, with a
                            // media time inside the track, and with a rate field of 0x00010000
                            // (1.0 in 16.16 fixed point).
                            if (index != entryCount - 1 || mediaTime < 0 || mediaTime >= source.Duration || BoxReader.ReadUInt32(output, entry + entrySize - 4) != 0x00010000) {
                                throw BoxReader.InvalidMp4();
                            }
                            // The remaining media time is in the track's own timescale. For
                            // example, Duration 48000 and media time 1024 at 48000 converted to
                            // 600 gives 46976 × 600 / 48000 = 587.2, rounded up to 588.
                            trackDuration = ScaleTimestamp(source.Duration - mediaTime, source.Timescale, outputTimescale);
                        } else if (movieTimescale == outputTimescale) {
                            continue;
                        } else {
                            trackDuration = ScaleTimestamp(trackDuration, movieTimescale, outputTimescale);
                        }
                        if (version == 1) {
                            PutUInt64(output, entry, trackDuration);
                        } else {
                            if (trackDuration > 0xffffffffL) {
                                throw BoxReader.InvalidMp4();
                            }
                            PutUInt32(output, entry, trackDuration);
                        }
                    }
                }
                // The cast is safe here because size was checked above to fit within the array.
                offset += (int)size;
            }
            // The child boxes must tile the edit box exactly, with no trailing bytes.
            if (offset != output.Length) {
                throw BoxReader.InvalidMp4();
            }
            return output;
        }

        // 视频与音频共用轨道构造；编码、块详情和样本表都保持各自 trak 内部不变。
        private static byte[] CreateTrack(Mp4Track source, int trackId, long duration, long outputTimescale, List<SampleBlock> descriptors, Action cancel) {
            byte[] mediaHeader;
            if (source.Handler == "vide") {
                mediaHeader = MakeFullBox("vmhd", 1, delegate(Stream output) {
                    // 视频媒体头：graphicsMode 与 opcolor 全部为零。
                    WriteUInt32(output, 0);
                    // The second word holds the opcolor components.
                    WriteUInt32(output, 0);
                });
            } else {
                mediaHeader = MakeFullBox("smhd", 0, delegate(Stream output) {
                    // Four zero bytes: a 2-byte balance followed by 2 reserved bytes.
                    output.WriteByte(0);
                    output.WriteByte(0);
                    output.WriteByte(0);
                    output.WriteByte(0);
                });
            }
            // The nesting is trak > tkhd, edts, mdia > mdhd, hdlr, minf > media header, dinf,
            // stbl. The tkhd duration is in the output movie timescale, while mdhd keeps
            // source.Duration in the track's own timescale.
            return MakeBox("trak", RewriteBoxDuration(source.TrackHeader, "tkhd", duration, trackId), ApplyEditList(source, outputTimescale), MakeBox("mdia", RewriteBoxDuration(source.MediaHeader, "mdhd", source.Duration, 0), source.HandlerHeader, MakeBox("minf", mediaHeader, source.DataInformation, CreateSampleTable(source, descriptors, cancel))));
        }

        // 以视频的 movie timescale 为输出刻度，movie 时长取两条轨道中较长者，避免短轨截断播放。
        private static byte[] CreateMovie(Mp4Track video, Mp4Track audio, List<SampleBlock> descriptors, Action cancel) {
            long outputTimescale = ReadTimescale(video.MovieHeader);
            // For example, with a video timescale of 600, a video lasting 30030 at 30000 scales to
            // 601, and an audio track lasting 480000 at 48000 scales to 6000, so the movie
            // duration is 6000.
            long outputDuration = Math.Max(ScaleTimestamp(video.Duration, video.Timescale, outputTimescale), ScaleTimestamp(audio.Duration, audio.Timescale, outputTimescale));
            return MakeBox("moov", RewriteBoxDuration(video.MovieHeader, "mvhd", outputDuration, 0), CreateTrack(video, 1, outputDuration, outputTimescale, descriptors, cancel), CreateTrack(audio, 2, outputDuration, outputTimescale, descriptors, cancel));
        }

        // 合并顺序为 faststart：moov 位于 mdat 之前，播放器根据块偏移定位媒体。
        internal static MergeResult MergeFiles(string video, string audio, string output, Action cancel) {
            cancel();
            // Checked before any parsing so an existing file is refused early; MergeTracks also
            // opens the output with CreateNew.
            if (File.Exists(output)) {
                throw new IOException("合并临时文件已存在");
            }
            // The video file is searched for a track with handler vide and the audio file for a
            // track with handler soun.
            return MergeTracks(BoxReader.ParseTrack(video, "vide", cancel), BoxReader.ParseTrack(audio, "soun", cancel), output, cancel);
        }

        // 输出直接拷贝源块；失败时删除本次创建的输出文件。
        internal static MergeResult MergeTracks(Mp4Track video, Mp4Track audio, string output, Action cancel) {
            output = Path.GetFullPath(output);
            // Full paths are compared without regard to case, so a differently cased spelling of a
            // source path is still refused.
            if (string.Equals(output, Path.GetFullPath(video.SourcePath), StringComparison.OrdinalIgnoreCase) || string.Equals(output, Path.GetFullPath(audio.SourcePath), StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("合并输出不能覆盖源文件");
            }
            cancel();
            List<SampleBlock> descriptors = new List<SampleBlock>();
            foreach (ChunkInfo chunk in video.Chunks) {
                // Order records each chunk's position before sorting, with all video chunks ahead
                // of all audio chunks. CompareChunks uses it to break start-time ties
                // deterministically.
                descriptors.Add(new SampleBlock { Track = video, Chunk = chunk, Order = descriptors.Count });
            }
            foreach (ChunkInfo chunk in audio.Chunks) {
                descriptors.Add(new SampleBlock { Track = audio, Chunk = chunk, Order = descriptors.Count });
            }
            // Sorting interleaves video and audio chunks by start time, so both tracks are read
            // close together during playback. The descriptor list is shared with CreateSampleTable,
            // which filters it per track in this same sorted order.
            descriptors.Sort(CompareChunks);
            byte[] fileType = MakeBox("ftyp", CaptureToArray(WriteFileTypeBrands));
            // This first build runs while every DataOffset is still zero and only serves to
            // measure the moov length. The co64 entries have a fixed 8-byte width, so the real
            // offsets should not change that length.
            byte[] movie = CreateMovie(video, audio, descriptors, cancel);
            // The extra 16 bytes are the mdat header: 4-byte size, 4-byte type and 8-byte
            // largesize. With a 32-byte ftyp and a 2000-byte moov, the first chunk starts at 2048.
            long outputSize = BoxReader.CheckedAdd(fileType.Length, movie.Length + 16L);
            long expectedDataSize = BoxReader.CheckedAdd(video.DataSize, audio.DataSize);
            // Chunks are laid out in sorted order, so each DataOffset is the running total of all
            // earlier chunks' sample sizes. After this loop outputSize is the predicted size of the
            // whole file.
            foreach (SampleBlock chunk in descriptors) {
                chunk.DataOffset = outputSize;
                foreach (int byteCount in chunk.Chunk.ByteCounts) {
                    outputSize = BoxReader.CheckedAdd(outputSize, byteCount);
                }
            }
            // Rebuild after offsets are fixed and reject size changes instead of writing a mismatched header.
            byte[] outputMovie = CreateMovie(video, audio, descriptors, cancel);
            if (outputMovie.Length != movie.Length) {
                throw BoxReader.InvalidMp4();
            }
            string outputRoot = Path.GetPathRoot(output);
            DriveInfo outputDrive = new DriveInfo(outputRoot);
            // Compares against the predicted size of the whole output before any byte is written.
            if (outputDrive.AvailableFreeSpace < outputSize) {
                throw new IOException("合并所需空间不足");
            }
            // ownsOutput turns true only after CreateNew succeeds, so a file that already existed
            // is never deleted by the cleanup in finally.
            bool ownsOutput = false;
            bool success = false;
            try {
                using (FileStream videoInput = new FileStream(video.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream audioInput = new FileStream(audio.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream result = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 524288)) {
                    ownsOutput = true;
                    WriteBytes(result, fileType);
                    WriteBytes(result, outputMovie);
                    // mdat 使用 64 位扩展长度，避免大文件被 32 位字段截断。
                    WriteUInt32(result, 1);
                    WriteAscii(result, "mdat");
                    // The mdat size covers its 16-byte header plus the tracks' reported data
                    // sizes. The final length check compares the file against outputSize, which
                    // was summed from the chunk byte counts instead.
                    WriteUInt64(result, BoxReader.CheckedAdd(expectedDataSize, 16));
                    byte[] copyBuffer = new byte[524288];
                    foreach (SampleBlock chunk in descriptors) {
                        cancel();
                        FileStream input = object.ReferenceEquals(chunk.Track, video) ? videoInput : audioInput;
                        // Chunk.DataOffset is the chunk's position in its source file, unlike
                        // SampleBlock.DataOffset, which is its position in the output.
                        input.Position = chunk.Chunk.DataOffset;
                        long remaining = 0;
                        foreach (int byteCount in chunk.Chunk.ByteCounts) {
                            remaining = BoxReader.CheckedAdd(remaining, byteCount);
                        }
                        while (remaining > 0) {
                            cancel();
                            // Copies at most one 512 KiB buffer at a time, so memory use stays
                            // flat no matter how large the chunks are.
                            int count = (int)Math.Min(copyBuffer.Length, remaining);
                            BoxReader.ReadExactly(input, copyBuffer, 0, count);
                            result.Write(copyBuffer, 0, count);
                            remaining -= count;
                        }
                    }
                    // Flush(true) also pushes operating-system buffers to disk before the stream
                    // is closed and its length is checked.
                    result.Flush(true);
                }
                cancel();
                // Verify the committed file exactly matches the predicted total size before returning.
                if (new FileInfo(output).Length != outputSize) {
                    throw BoxReader.InvalidMp4();
                }
                success = true;
                return new MergeResult { VideoSampleCount = video.SampleCount, AudioSampleCount = audio.SampleCount, OutputSize = outputSize };
            } finally {
                // Removes only a file this call created, and only when the merge did not finish,
                // including when cancel throws.
                if (ownsOutput && !success && File.Exists(output)) {
                    File.Delete(output);
                }
            }
        }

        // Orders chunks by start time across both timescales, then by original order.
        private static int CompareChunks(SampleBlock left, SampleBlock right) {
            // Cross-multiplying compares the start times without division, so nothing is lost to
            // rounding. A chunk at 3000 in timescale 90000 against one at 1024 in 48000 gives 3000
            // × 48000 = 144,000,000 against 1024 × 90000 = 92,160,000, so the audio chunk sorts
            // first.
            return new BigInteger(left.Chunk.DecodeTime) * right.Track.Timescale == new BigInteger(right.Chunk.DecodeTime) * left.Track.Timescale ? left.Order.CompareTo(right.Order) : (new BigInteger(left.Chunk.DecodeTime) * right.Track.Timescale).CompareTo(new BigInteger(right.Chunk.DecodeTime) * left.Track.Timescale);
        }

        // ftyp 主品牌 isom，次版本 512，兼容 isom/iso6/mp41。
        private static void WriteFileTypeBrands(Stream output) {
            WriteAscii(output, "isom");
            // The minor version is written as a 32-bit big-endian number.
            WriteUInt32(output, 512);
            WriteAscii(output, "isomiso6mp41");
        }

        /// <summary>
        /// Sample counts come from the parsed source tracks; OutputSize is the predicted byte size
        /// that the written file was checked against.
        /// </summary>
        internal sealed class MergeResult {
            internal long VideoSampleCount;
            internal long AudioSampleCount;
            internal long OutputSize;
        }

        /// <summary>
        /// Links a source chunk to its track and records where its bytes will start in the output;
        /// Order is its position before sorting, used as a tie-breaker.
        /// </summary>
        private sealed class SampleBlock {
            internal Mp4Track Track;
            internal ChunkInfo Chunk;
            internal long DataOffset;
            internal int Order;
        }
    }
}
