using System;
using System.IO;
using System.Text;

namespace WpfLibrary.Components
{
    /// <summary>
    /// What a sound file says of itself beyond its samples: the first loop of a WAV file's smpl chunk.
    /// </summary>
    public class AudioInfo
    {
        /// <summary>First sample of the loop, or -1 when the file has none.</summary>
        public long LoopStartSample { get; private set; }

        /// <summary>The sample after the loop's last one (exclusive, like PlayEndSample), or -1.</summary>
        public long LoopEndSample { get; private set; }

        public static AudioInfo GetAudioInfo(string filename)
        {
            var info = new AudioInfo { LoopStartSample = -1, LoopEndSample = -1 };
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(filename)))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                        return info;
                    reader.ReadUInt32();
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                        return info;

                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                    {
                        string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        long size = reader.ReadUInt32();
                        long next = reader.BaseStream.Position + size + (size & 1);
                        // 36 bytes of sampler data, then the loops: identifier, type, start, end, ...
                        if (id == "smpl" && size >= 60)
                        {
                            reader.BaseStream.Seek(28, SeekOrigin.Current);
                            if (reader.ReadUInt32() > 0)
                            {
                                reader.BaseStream.Seek(12, SeekOrigin.Current);
                                info.LoopStartSample = reader.ReadUInt32();
                                info.LoopEndSample = reader.ReadUInt32() + 1L;
                            }
                            return info;
                        }
                        reader.BaseStream.Position = next;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return info;
        }
    }
}
