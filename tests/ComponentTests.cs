/*
 * Checks with fixed inputs that AudioInfo reads the loop from a WAV smpl chunk and that the
 * Utility helpers parse XML elements, time text and decibels.
 */
using System.Xml.Linq;
using WpfLibrary.Components;
using Xunit;

namespace Volt.Tests
{
    public class ComponentTests
    {
        [Fact]
        public void AudioInfoReadsTheSmplLoopWithExclusiveEnd()
        {
            using (var folder = new TestFolder())
            {
                // The smpl chunk stores start 10 and last sample 99; AudioInfo reports the end as
                // 100, one past the last looped sample. A file with no smpl chunk reports -1 for
                // both.
                AudioInfo looped = AudioInfo.GetAudioInfo(folder.Wav("loop.wav", 8000, 1, new float[100], 8, new uint[] { 10, 99 }));
                Assert.Equal(10, looped.LoopStartSample);
                Assert.Equal(100, looped.LoopEndSample);

                AudioInfo plain = AudioInfo.GetAudioInfo(folder.Wav("plain.wav", 8000, 1, new float[100]));
                Assert.Equal(-1, plain.LoopStartSample);
                Assert.Equal(-1, plain.LoopEndSample);
            }
        }

        [Fact]
        public void ParseElementsReadWhatXElementWroteElseTheFallback()
        {
            // Values are written with XElement's own formatting of double, float, bool and enum.
            // "Days" holds no number and "BadFormat" names no EncodeFormat member, so those two
            // lookups must return the given fallback.
            var element = new XElement("Process",
                new XElement("Width", 1234.5),
                new XElement("Volume", 0.25f),
                new XElement("Days", "ten"),
                new XElement("Loop", true),
                new XElement("EncodeFormat", BassEngine.EncodeFormat.Mp3),
                new XElement("BadFormat", "Wma"));

            Assert.Equal(1234.5, Utility.ParseDoubleElement(element, "Width", 1));
            Assert.Equal(0.25f, Utility.ParseFloatElement(element, "Volume", 1));
            Assert.Equal(10, Utility.ParseIntElement(element, "Days", 10));
            Assert.True(Utility.ParseBoolElement(element, "Loop", false));
            Assert.Equal("x", Utility.ParseStringElement(element, "Missing", "x"));
            Assert.Equal(BassEngine.EncodeFormat.Mp3, Utility.ParseEnumElement(element, typeof(BassEngine.EncodeFormat), "EncodeFormat", BassEngine.EncodeFormat.Wav));
            Assert.Equal(BassEngine.EncodeFormat.Wav, Utility.ParseEnumElement(element, typeof(BassEngine.EncodeFormat), "BadFormat", BassEngine.EncodeFormat.Wav));
        }

        [Fact]
        public void TimesAndDecibels()
        {
            // "1:02:03.250" is 3600 + 120 + 3 + 0.25 = 3723.25 seconds; a bare "12" is read as
            // seconds, while "-" and empty text give -1.
            Assert.Equal(2.5, Utility.GetTimeValue("0:02.500"), 6);
            Assert.Equal(3723.25, Utility.GetTimeValue("1:02:03.250"), 6);
            Assert.Equal(12.0, Utility.GetTimeValue("12"), 6);
            Assert.Equal(-1, Utility.GetTimeValue("-"));
            Assert.Equal(-1, Utility.GetTimeValue(string.Empty));
            Assert.Equal("1:02.500", Utility.GetTimeText(62.5));

            // 20 × log10(0.1) = -20 dB, and GetGain must undo GetDecibel, so 0.5 comes back
            // unchanged.
            Assert.Equal(-20.0, Utility.GetDecibel(0.1), 6);
            Assert.Equal(0.5, Utility.GetGain(Utility.GetDecibel(0.5)), 6);
        }
    }
}
