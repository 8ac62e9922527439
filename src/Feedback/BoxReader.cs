/*
 * Parses one fragmented MP4 source into an Mp4Track for merging. ParseTrack walks the top-level
 * boxes. It loads moov into memory to copy the track's header boxes and the trex defaults, then
 * loads each following moof and turns every trun into a ChunkInfo with absolute file positions and
 * per-sample values. All reads go through bounds-checked helpers, and sums use checked addition,
 * so truncated, oversized or overflowing structures all end in the same invalid-format
 * IOException. The walk shares the track and a three-entry defaults array written by trex and read
 * by every fragment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

//
// 读取 DASH 音视频流使用的分片 MP4：moov 只取单条轨道的元数据盒，每个 moof/traf/trun 记为一个源块。
// 媒体数据留在源文件中，只记录其绝对位置。
//
namespace Feedback {
    // 网络字节序读取与盒边界检查；任何越界或不完整的结构都按格式无效拒绝。
    internal static class BoxReader {
        /// <summary>
        /// Each call builds a new exception, so every structural failure carries the same message.
        /// </summary>
        internal static Exception InvalidMp4() {
            return new IOException("MP4 格式无效，源文件已保留");
        }

        // 溢出时按格式无效拒绝。
        internal static long CheckedAdd(long left, long right) {
            try {
                // For example, long.MaxValue plus 1 becomes the invalid-format error instead of
                // wrapping to a negative length.
                return checked(left + right);
            } catch (OverflowException) {
                throw InvalidMp4();
            }
        }

        // 读取网络字节序 32 位无符号值。
        internal static long ReadUInt32(byte[] data, int offset) {
            // Written as data.Length - offset, so a large offset cannot overflow the bounds check.
            if (offset < 0 || data.Length - offset < 4) {
                throw InvalidMp4();
            }
            long value = 0;
            for (int index = 0; index < 4; index++) {
                // Big-endian: bytes 00 00 01 00 give 256. A long holds the result, so values above
                // int.MaxValue stay positive.
                value = (value << 8) | data[offset + index];
            }
            return value;
        }

        // 64 位长度与偏移超出 long 范围时拒绝。
        internal static long ReadUInt64(byte[] data, int offset) {
            // An unsigned 64-bit value with its top bit set reads as negative here and is refused.
            long value = ReadInt64(data, offset);
            if (value < 0) {
                throw InvalidMp4();
            }
            return value;
        }

        internal static long ReadInt64(byte[] data, int offset) {
            if (offset < 0 || data.Length - offset < 8) {
                throw InvalidMp4();
            }
            long value = 0;
            for (int index = 0; index < 8; index++) {
                value = (value << 8) | data[offset + index];
            }
            return value;
        }

        // 源文件提前结束说明已被截断。
        internal static void ReadExactly(Stream input, byte[] buffer, int offset, int count) {
            while (count > 0) {
                // Stream.Read may return fewer bytes than asked for, so the loop continues until
                // count is met; a return of zero means end of file.
                int read = input.Read(buffer, offset, count);
                if (read <= 0) {
                    throw InvalidMp4();
                }
                offset += read;
                count -= read;
            }
        }

        // handler 为 "vide" 或 "soun"；源文件只能有一条该类型的轨道。
        internal static Mp4Track ParseTrack(string path, string handler, Action cancel) {
            Mp4Track track = new Mp4Track { SourcePath = path, Handler = handler };
            // trex 中的默认样本时长、大小和标志。
            long[] defaults = new long[3];
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                long length = input.Length;
                byte[] header = new byte[16];
                long size;
                // ReadBoxSize returns at least the header size, so position always moves forward
                // and the walk ends at the file length.
                for (long position = 0; position < length; position += size) {
                    cancel();
                    input.Position = position;
                    // Up to 16 bytes are read, fewer near the end. The remaining length passed to
                    // ReadBoxSize makes a short tail fail its available checks.
                    ReadExactly(input, header, 0, (int)Math.Min(header.Length, length - position));
                    string type;
                    int headerSize;
                    size = ReadBoxSize(header, 0, length - position, out type, out headerSize);
                    // ftyp、styp、sidx、mdat 等顶层盒跳过；只有 moov 和 moof 读入内存。
                    if (type != "moov" && type != "moof") {
                        continue;
                    }
                    // moof needs the track defaults, so it may only follow the one moov.
                    if (size > int.MaxValue || (type == "moov" ? track.MovieHeader != null : track.Description == null)) {
                        throw InvalidMp4();
                    }
                    // The int.MaxValue check above lets the whole box fit one array, and every
                    // inner offset is an int.
                    byte[] box = new byte[size];
                    input.Position = position;
                    ReadExactly(input, box, 0, box.Length);
                    if (type == "moov") {
                        ReadMovieBoxes(box, headerSize, box.Length, type, track, defaults);
                        // All header boxes except edts must have been found in the one moov.
                        if (track.MovieHeader == null || track.TrackHeader == null || track.MediaHeader == null || track.HandlerHeader == null || track.DataInformation == null || track.Description == null) {
                            throw InvalidMp4();
                        }
                    } else {
                        ReadFragment(box, headerSize, position, length, track, defaults);
                    }
                }
            }
            // 没有任何样本的流（包括不分片的普通 MP4）无法合并。
            if (track.SampleCount == 0) {
                // This also covers moof runs that all had zero samples.
                throw InvalidMp4();
            }
            return track;
        }

        // 返回盒长度；长度必须落在父盒剩余的 available 字节内。
        private static long ReadBoxSize(byte[] data, int offset, long available, out string type, out int headerSize) {
            if (available < 8) {
                throw InvalidMp4();
            }
            long size = ReadUInt32(data, offset);
            headerSize = 8;
            // A 32-bit size of 1 means a 64-bit size follows the type, making the header 16 bytes.
            // A size of 0, which MP4 uses to mean the box runs to the end of the file, is below
            // headerSize and is refused.
            if (size == 1) {
                if (available < 16) {
                    throw InvalidMp4();
                }
                size = ReadUInt64(data, offset + 8);
                headerSize = 16;
            }
            // For example, a box claiming 100 bytes with 60 left in its parent is refused, so no
            // child reaches past its container.
            if (size < headerSize || size > available) {
                throw InvalidMp4();
            }
            type = Encoding.ASCII.GetString(data, offset + 4, 4);
            return size;
        }

        // 读取盒内字段并前移；字段必须在 end 之前结束。
        private static long ReadField(byte[] data, ref int offset, int end) {
            if (end - offset < 4) {
                throw InvalidMp4();
            }
            long value = ReadUInt32(data, offset);
            offset += 4;
            return value;
        }

        private static byte[] CopyBox(byte[] data, int offset, int end) {
            byte[] box = new byte[end - offset];
            Buffer.BlockCopy(data, offset, box, 0, box.Length);
            return box;
        }

        // 只进入轨道元数据所在的容器；udta、meta 等其他盒跳过。
        private static void ReadMovieBoxes(byte[] data, int start, int end, string parent, Mp4Track track, long[] defaults) {
            // next is the end of the current box. The header size returned in payload is turned
            // into the payload's start position.
            for (int offset = start, next; offset < end; offset = next) {
                string type;
                int payload;
                next = offset + (int)ReadBoxSize(data, offset, end - offset, out type, out payload);
                payload += offset;
                switch (type) {
                    case "trak":
                        // Each DASH stream carries exactly one track.
                        if (track.TrackHeader != null) {
                            throw InvalidMp4();
                        }
                        ReadMovieBoxes(data, payload, next, type, track, defaults);
                        if (track.TrackHeader == null) {
                            throw InvalidMp4();
                        }
                        break;
                    case "mdia":
                    case "minf":
                    case "stbl":
                    case "mvex":
                        ReadMovieBoxes(data, payload, next, type, track, defaults);
                        break;
                    case "mvhd":
                        track.MovieHeader = CopyBox(data, offset, next);
                        break;
                    case "tkhd":
                        track.TrackHeader = CopyBox(data, offset, next);
                        break;
                    case "edts":
                        track.EditBox = CopyBox(data, offset, next);
                        break;
                    case "dinf":
                        track.DataInformation = CopyBox(data, offset, next);
                        break;
                    case "stsd":
                        track.Description = CopyBox(data, offset, next);
                        break;
                    case "stsz":
                        // Only samples in fragments are read, so a file that lists samples in
                        // moov itself is refused rather than merged without them.
                        int sampleCountField = payload + 8;
                        // sample_count follows version/flags and sample_size, eight bytes into the
                        // payload.
                        if (ReadField(data, ref sampleCountField, next) != 0) {
                            throw InvalidMp4();
                        }
                        break;
                    case "mdhd":
                        track.MediaHeader = CopyBox(data, offset, next);
                        // mdhd keeps its timescale where mvhd does.
                        track.Timescale = Mp4Boxes.ReadTimescale(track.MediaHeader);
                        break;
                    case "hdlr":
                        // minf may hold a QuickTime data handler; only the media handler counts.
                        if (parent == "mdia") {
                            track.HandlerHeader = CopyBox(data, offset, next);
                            // handler_type follows version/flags and pre_defined.
                            if (next - payload < 12 || Encoding.ASCII.GetString(data, payload + 8, 4) != track.Handler) {
                                throw InvalidMp4();
                            }
                        }
                        break;
                    case "trex":
                        // After version/flags, track_ID and the description index come the
                        // default sample duration, size and flags.
                        int defaultsField = payload + 12;
                        // defaults becomes duration, size and flags in that order; a trex too
                        // short for them fails inside ReadField.
                        for (int index = 0; index < defaults.Length; index++) {
                            defaults[index] = ReadField(data, ref defaultsField, next);
                        }
                        break;
                }
            }
        }

        // 每个 trun 成为一个源块，数据偏移换算为源文件内的绝对位置。
        private static void ReadFragment(byte[] data, int start, long fragmentStart, long fileLength, Mp4Track track, long[] defaults) {
            // Without an explicit base, the first traf starts at the moof and each later traf
            // where the previous one's data ended.
            long fragmentData = fragmentStart;
            // Only traf children matter; mfhd and any other boxes inside moof are skipped.
            for (int offset = start, next; offset < data.Length; offset = next) {
                string type;
                int payload;
                next = offset + (int)ReadBoxSize(data, offset, data.Length - offset, out type, out payload);
                if (type != "traf") {
                    continue;
                }
                // Each traf starts from the trex defaults and the running data position, and its
                // tfhd may override both.
                long baseOffset = fragmentData, position = fragmentData, duration = defaults[0], size = defaults[1], flags = defaults[2];
                bool hasHeader = false;
                for (int child = offset + payload, childEnd; child < next; child = childEnd) {
                    string childType;
                    int field;
                    childEnd = child + (int)ReadBoxSize(data, child, next - child, out childType, out field);
                    field += child;
                    if (childType == "tfhd") {
                        // The first word holds version and tf_flags together; only low flag bits
                        // are tested, so the version byte does not matter.
                        long headerFlags = ReadField(data, ref field, childEnd);
                        // track_ID：每个源文件只有一条轨道。
                        ReadField(data, ref field, childEnd);
                        // 0x000001 is base-data-offset-present: an absolute 64-bit base that takes
                        // precedence over default-base-is-moof.
                        if ((headerFlags & 0x000001) != 0) {
                            if (childEnd - field < 8) {
                                throw InvalidMp4();
                            }
                            baseOffset = ReadUInt64(data, field);
                            field += 8;
                        } else if ((headerFlags & 0x020000) != 0) {
                            // default-base-is-moof
                            baseOffset = fragmentStart;
                        }
                        position = baseOffset;
                        // 0x000002 is sample-description-index, read only to step past it.
                        if ((headerFlags & 0x000002) != 0) {
                            ReadField(data, ref field, childEnd);
                        }
                        if ((headerFlags & 0x000008) != 0) {
                            duration = ReadField(data, ref field, childEnd);
                        }
                        if ((headerFlags & 0x000010) != 0) {
                            size = ReadField(data, ref field, childEnd);
                        }
                        if ((headerFlags & 0x000020) != 0) {
                            flags = ReadField(data, ref field, childEnd);
                        }
                        hasHeader = true;
                    } else if (childType == "trun") {
                        if (!hasHeader) {
                            throw InvalidMp4();
                        }
                        // Each run returns where its data ended, and a later run without
                        // data_offset continues from there.
                        position = ReadRun(data, field, childEnd, baseOffset, position, duration, size, flags, fileLength, track);
                    }
                }
                // The next traf without an explicit base starts where this one's data ended.
                fragmentData = position;
            }
        }

        // 返回本段数据之后的位置；下一个未给出 data_offset 的 trun 从这里开始。
        private static long ReadRun(byte[] data, int field, int end, long baseOffset, long position, long duration, long size, long flags, long fileLength, Mp4Track track) {
            long runFlags = ReadField(data, ref field, end);
            long count = ReadField(data, ref field, end);
            if ((runFlags & 0x001) != 0) {
                // data_offset is signed and counts from the track fragment's base offset.
                position = CheckedAdd(baseOffset, (int)ReadField(data, ref field, end));
            }
            // 0x004 is first-sample-flags; it replaces the default flags for sample 0 only, unless
            // per-sample flags are present.
            long firstFlags = (runFlags & 0x004) != 0 ? ReadField(data, ref field, end) : flags;
            int entrySize = 0;
            // Bits 0x100 through 0x800 are duration, size, flags and composition offset, and each
            // present bit adds four bytes per sample. For example, run flags 0x301 give 8-byte
            // entries.
            for (int bit = 0x100; bit <= 0x800; bit <<= 1) {
                if ((runFlags & bit) != 0) {
                    entrySize += 4;
                }
            }
            // The per-sample fields must fit in the box, and a run of default-sized samples
            // cannot hold more samples than the file has bytes.
            if (count > fileLength || count * entrySize > end - field) {
                // Both checks run before any per-sample array is sized by count.
                throw InvalidMp4();
            }
            // DecodeTime is the track duration accumulated so far, so the chunks join on one
            // continuous timeline.
            ChunkInfo chunk = new ChunkInfo { SampleCount = (int)count, DataOffset = position, DecodeTime = track.Duration, SampleDurations = new long[count], SampleCompositionOffsets = new long[count], ByteCounts = new int[count], SampleFlags = new int[count] };
            long bytes = 0;
            for (int index = 0; index < count; index++) {
                chunk.SampleDurations[index] = (runFlags & 0x100) != 0 ? ReadField(data, ref field, end) : duration;
                long byteCount = (runFlags & 0x200) != 0 ? ReadField(data, ref field, end) : size;
                chunk.SampleFlags[index] = (int)((runFlags & 0x400) != 0 ? ReadField(data, ref field, end) : index == 0 ? firstFlags : flags);
                long composition = (runFlags & 0x800) != 0 ? ReadField(data, ref field, end) : 0;
                // Version 1 runs store signed composition offsets.
                chunk.SampleCompositionOffsets[index] = runFlags >> 24 == 1 ? (int)composition : composition;
                // ByteCounts is an int array, so each sample size must fit an int.
                if (byteCount > int.MaxValue) {
                    throw InvalidMp4();
                }
                chunk.ByteCounts[index] = (int)byteCount;
                bytes = CheckedAdd(bytes, byteCount);
                // Decode times run on from the previous samples, the same timeline the merged
                // sample tables describe.
                track.Duration = CheckedAdd(track.Duration, chunk.SampleDurations[index]);
            }
            // A run whose data lies outside the file means the download is truncated.
            if (position < 0 || bytes > fileLength - position) {
                // Checked after the loop, once the run's total byte count is known.
                throw InvalidMp4();
            }
            // A run with no samples adds no chunk, but its end position is still returned.
            if (count > 0) {
                track.Chunks.Add(chunk);
                track.SampleCount = CheckedAdd(track.SampleCount, count);
                track.DataSize = CheckedAdd(track.DataSize, bytes);
            }
            return position + bytes;
        }
    }

    // 一条源轨道：元数据盒保持原样（含盒头），时长与 Timescale 取自媒体时间线。
    internal sealed class Mp4Track {
        /// <summary>
        /// The file whose absolute positions the chunks record.
        /// </summary>
        internal string SourcePath;
        /// <summary>
        /// Compared against handler_type in the hdlr directly under mdia.
        /// </summary>
        internal string Handler;
        internal byte[] MovieHeader;
        internal byte[] TrackHeader;
        internal byte[] MediaHeader;
        internal byte[] HandlerHeader;
        internal byte[] DataInformation;
        internal byte[] Description;
        // 没有 edts 时为 null。
        internal byte[] EditBox;
        /// <summary>
        /// Read from mdhd, in ticks per second of the media timeline.
        /// </summary>
        internal long Timescale;
        // 全部样本时长之和。
        internal long Duration;
        internal long SampleCount;
        // 全部样本字节数之和。
        internal long DataSize;
        /// <summary>
        /// One entry per trun that has samples, in file order.
        /// </summary>
        internal List<ChunkInfo> Chunks = new List<ChunkInfo>();
    }

    // 源文件中连续存放的一段样本（一个 trun）。
    internal sealed class ChunkInfo {
        internal int SampleCount;
        // 第一个样本在源文件中的绝对位置。
        internal long DataOffset;
        // 第一个样本的解码时间，单位为轨道 timescale。
        internal long DecodeTime;
        internal long[] SampleDurations;
        // 可为负（版本 1 的 trun）。
        internal long[] SampleCompositionOffsets;
        /// <summary>
        /// Per-sample byte counts. The run's samples lie back to back from DataOffset.
        /// </summary>
        internal int[] ByteCounts;
        // 0x00010000 置位表示非同步样本。
        internal int[] SampleFlags;
    }
}
