/*
 * Decodes audio from a URL with the Media Foundation source reader and delivers it as interleaved
 * float samples through callbacks, all on the calling thread. Run starts Media Foundation once,
 * selects only the first audio stream, then uses Want to ask for 32-bit float output, falling back
 * to 16-bit PCM. After reporting channels and rate through format, it reads samples in a loop,
 * copies each buffer out, converts it to floats and collects them until about one second is ready
 * for chunk. The COM interfaces are declared by hand for the few methods it calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NivalisPhone
{
    // Stream-decodes a URL through Media Foundation and hands the audio over as it arrives, so
    // playback can start before the whole file is in hand. Uses plain COM vtable calls.
    //   Run() blocks until the stream ends or cancel() says stop
    //   format(channels, sampleRate) fires once the audio type is known
    //   chunk(float[] interleaved samples, at least channels * sampleRate of them except the last)
    internal static class MfStream
    {
        /// <summary>
        /// Set only after a successful startup, so later runs skip it and a failed startup is tried
        /// again next time.
        /// </summary>
        private static bool _started;
        private const int MF_VERSION = 0x00020070;
        private const int FirstAudio = unchecked((int)0xFFFFFFFD);   // (DWORD)MF_SOURCE_READER_FIRST_AUDIO_STREAM
        private const int AllStreams = unchecked((int)0xFFFFFFFE);   // (DWORD)MF_SOURCE_READER_ALL_STREAMS

        [DllImport("mfplat.dll")]
        private static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")]
        private static extern int MFCreateMediaType(out IMFMediaType t);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
        private static extern int MFCreateSourceReaderFromURL(string url, IntPtr attrs, out IMFSourceReader r);

        // Media Foundation attribute keys and audio format GUIDs
        private static Guid MT_MAJOR = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static Guid MT_SUB = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        private static Guid Float = new Guid("00000003-0000-0010-8000-00AA00389B71");
        private static Guid Pcm = new Guid("00000001-0000-0010-8000-00AA00389B71");
        private static Guid Channels = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        private static Guid Rate = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        private static Guid Bits = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");

        /// <summary>
        /// COM calls go by vtable position, so each interface lists its methods in order up to the
        /// last one used; PreserveSig makes those return the HRESULT instead of throwing.
        /// </summary>
        [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaBuffer
        {
            [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
            [PreserveSig] int Unlock();
        }

        [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaType
        {
            void _GetItem(); void _GetItemType(); void _CompareItem(); void _Compare();
            [PreserveSig] int GetUINT32(ref Guid key, out int value);
            void _GetUINT64(); void _GetDouble(); void _GetGUID(); void _GetStringLength();
            void _GetString(); void _GetAllocatedString(); void _GetBlobSize(); void _GetBlob();
            void _GetAllocatedBlob(); void _GetUnknown();
            void _SetItem(); void _DeleteItem(); void _DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
            void _SetUINT64(); void _SetDouble();
            [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        }

        /// <summary>
        /// IMFSample inherits the 30 attribute methods first, which is why 30 slots come before the
        /// sample's own methods.
        /// </summary>
        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSample
        {
            void _a0(); void _a1(); void _a2(); void _a3(); void _a4(); void _a5(); void _a6(); void _a7();
            void _a8(); void _a9(); void _a10(); void _a11(); void _a12(); void _a13(); void _a14(); void _a15();
            void _a16(); void _a17(); void _a18(); void _a19(); void _a20(); void _a21(); void _a22(); void _a23();
            void _a24(); void _a25(); void _a26(); void _a27(); void _a28(); void _a29();
            void _GetSampleFlags(); void _SetSampleFlags(); void _GetSampleTime(); void _SetSampleTime();
            void _GetSampleDuration(); void _SetSampleDuration(); void _GetBufferCount(); void _GetBufferByIndex();
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        }

        [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSourceReader
        {
            void _GetStreamSelection();
            [PreserveSig] int SetStreamSelection(int stream, [MarshalAs(UnmanagedType.Bool)] bool selected);
            void _GetNativeMediaType();
            [PreserveSig] int GetCurrentMediaType(int stream, out IMFMediaType type);
            [PreserveSig] int SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType type);
            void _SetCurrentPosition();
            [PreserveSig] int ReadSample(int stream, int control, out int actual, out int flags, out long time, out IMFSample sample);
        }

        public static void Run(string url, Action<int, int> format, Action<float[]> chunk, Func<bool> cancel)
        {
            if (!_started)
            {
                int r0 = MFStartup(MF_VERSION, 0);
                if (r0 < 0) throw new Exception($"Media Foundation unavailable (0x{r0:X8})");
                _started = true;
            }
            int hr = MFCreateSourceReaderFromURL(url, IntPtr.Zero, out IMFSourceReader reader);
            if (hr < 0 || reader == null) throw new Exception($"can't open stream (0x{hr:X8})");
            try
            {
                // Deselecting everything first means only the first audio stream is decoded, not
                // video or other tracks.
                reader.SetStreamSelection(AllStreams, false);
                reader.SetStreamSelection(FirstAudio, true);
                // Output as float first (what Unity wants), or s16 if that's not offered
                bool asFloat = true;
                // Want succeeds only if the reader can convert to that subtype, so asFloat records
                // which byte layout the loop must read.
                if (!Want(reader, Float)) { asFloat = false; if (!Want(reader, Pcm)) throw new Exception("no audio decoder"); }


                // Channels and rate come from the output type Want just set.
                reader.GetCurrentMediaType(FirstAudio, out IMFMediaType output);
                output.GetUINT32(ref Channels, out int ch);
                output.GetUINT32(ref Rate, out int rate);
                Marshal.ReleaseComObject(output);
                // format always fires before the first chunk.
                format(ch, rate);

                // scratch only grows, to the largest buffer seen, and is reused for every sample.
                byte[] scratch = new byte[0];
                // Starts with room for two seconds of interleaved samples.
                List<float> pending = new List<float>(rate * ch * 2);
                // cancel is checked once per read, so a stop takes effect after at most one more
                // sample.
                while (!cancel())
                {
                    // A read can return no sample, for instance one that only carries the
                    // end-of-stream flag, so the sample is null-checked before use.
                    hr = reader.ReadSample(FirstAudio, 0, out _, out int flags, out _, out IMFSample sample);
                    if (hr < 0) throw new Exception($"decode error (0x{hr:X8})");
                    if (sample != null)
                    {
                        sample.ConvertToContiguousBuffer(out IMFMediaBuffer buf);
                        // The bytes are copied out and the buffer unlocked and released at once,
                        // so the conversion below runs on managed memory.
                        buf.Lock(out IntPtr p, out _, out int len);
                        if (scratch.Length < len) scratch = new byte[len];
                        Marshal.Copy(p, scratch, 0, len);
                        buf.Unlock();
                        Marshal.ReleaseComObject(buf);
                        Marshal.ReleaseComObject(sample);
                        if (asFloat)
                        {
                            // Four bytes per float in machine byte order; a trailing partial value
                            // is ignored.
                            for (int i = 0; i + 3 < len; i += 4) pending.Add(BitConverter.ToSingle(scratch, i));
                        }
                        else
                        {
                            // Signed 16-bit values scaled into [-1, 1): 16384 becomes 0.5 and
                            // -32768 becomes -1.
                            for (int i = 0; i + 1 < len; i += 2) pending.Add(BitConverter.ToInt16(scratch, i) / 32768f);
                        }
                        // Flushes once a second's worth is held, e.g. 96000 floats at 48000 Hz
                        // stereo; a chunk can be larger, since a whole sample is added before the
                        // check.
                        if (pending.Count >= rate * ch) { chunk(pending.ToArray()); pending.Clear(); }
                    }
                    // Checked after the sample is used, so audio delivered together with the end
                    // flag is kept.
                    if ((flags & 0x2) != 0) break;  // end of stream
                }
                // Whatever remains after end of stream or cancel goes out as the last, shorter
                // chunk.
                if (pending.Count > 0) chunk(pending.ToArray());
            }
            finally
            {
                // The reader is released even when a decode error throws.
                Marshal.ReleaseComObject(reader);
            }
        }

        /// <summary>
        /// Builds an audio media type with the given subtype and offers it to the reader as output
        /// for the first audio stream; the temporary type is always released.
        /// </summary>
        private static bool Want(IMFSourceReader reader, Guid sub)
        {
            if (MFCreateMediaType(out IMFMediaType t) < 0 || t == null) return false;
            try
            {
                t.SetGUID(ref MT_MAJOR, ref Audio);
                t.SetGUID(ref MT_SUB, ref sub);
                // Integer PCM is asked for at 16 bits, the width the read loop takes.
                if (sub == Pcm) t.SetUINT32(ref Bits, 16);
                // A non-negative HRESULT means the reader accepted this output type, which then
                // becomes the format ReadSample delivers.
                return reader.SetCurrentMediaType(FirstAudio, IntPtr.Zero, t) >= 0;
            }
            finally
            {
                Marshal.ReleaseComObject(t);
            }
        }
    }
}
