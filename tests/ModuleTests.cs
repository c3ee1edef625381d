/*
 * Pins the plug-in's pure helpers to fixed input and output pairs and checks its counters and
 * clock against the runtime. Unmanaged strings from the plug-in are read with
 * Globals.ConvertSBytePointer and then released with Module1.FreeMemory. The message box test
 * closes the box from a Windows Forms timer, relying on TS_MessageBox running a modal loop during
 * which the timer ticks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CyleDor.Tests
{
    public unsafe class ModuleTests
    {
        [Fact]
        public void ForceFloatRangeClampsMagnitudeAndKeepsSign()
        {
            // Magnitudes above float's largest finite value clamp to it, keeping the sign.
            Assert.Equal(3.4028234663852886E+38, Module1.ForceFloatRange(1e40));
            Assert.Equal(-3.4028234663852886E+38, Module1.ForceFloatRange(-1e40));
            // Nonzero magnitudes below float's smallest normal value are raised to it with their
            // sign, while zero and in-range values pass unchanged.
            Assert.Equal(1.1754943508222875E-38, Module1.ForceFloatRange(1e-50));
            Assert.Equal(-1.1754943508222875E-38, Module1.ForceFloatRange(-1e-50));
            Assert.Equal(12.5, Module1.ForceFloatRange(12.5));
            Assert.Equal(0.0, Module1.ForceFloatRange(0.0));
        }

        [Fact]
        public void CalcVolumeColorGivesItsFourResults()
        {
            // Arguments are volume, previous volume, volume two back, close, previous close:
            // falling volumes with a rising close give 1; rising volumes give 2 for a falling
            // close, 3 for a rising close and 4 for an unchanged close.
            Assert.Equal(1, Module1.CalcVolumeColor(100, 200, 300, 10, 9));
            Assert.Equal(2, Module1.CalcVolumeColor(300, 200, 100, 9, 10));
            Assert.Equal(3, Module1.CalcVolumeColor(300, 200, 100, 10, 9));
            Assert.Equal(4, Module1.CalcVolumeColor(300, 200, 100, 10, 10));
        }

        [Fact]
        public void SignFilterKeepsKnownSignsAndFiltersOthers()
        {
            // 101 and -97 come back as given, while 2 is filtered to 0.
            Assert.Equal(101, Module1.SignFilter(101));
            Assert.Equal(-97, Module1.SignFilter(-97));
            Assert.Equal(0, Module1.SignFilter(2));
        }

        [Fact]
        public void RefCountGoesUpAndDownButNeverBelowZero()
        {
            int start = Module1.GetRefCount();
            Assert.Equal(start + 1, Module1.IncRefCount());
            Assert.Equal(start + 1, Module1.GetRefCount());
            Assert.Equal(start, Module1.DecRefCount());
            // The loop runs start + 1 times, one more than the count, so the final 0 shows
            // DecRefCount stops at zero instead of going negative.
            for (int i = 0; i <= start; i++)
                Module1.DecRefCount();
            Assert.Equal(0, Module1.GetRefCount());
        }

        [Fact]
        public void IdsAreHandedOutAndAdvance()
        {
            int unique = Module1.GetUniqueID();
            // Each id source advances by exactly one per call, independently of the other.
            Assert.Equal(unique + 1, Module1.GetUniqueID());
            int ts = Module1.TS_GetID();
            Assert.Equal(ts + 1, Module1.TS_GetID());
        }

        [Fact]
        public void UtcTimeIsUnixSecondsAndItsStringHasTheHostFormat()
        {
            // Seconds since the Unix epoch; the one-second margin covers a second boundary passing
            // between the two reads.
            int expected = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.InRange(Module1.GetCurrentTimeUTC(), expected - 1, expected + 1);
            sbyte* text = Module1.GetCurrentUTCStr();
            string utc = Globals.ConvertSBytePointer(text);
            Module1.FreeMemory(text);
            // The layout is year-month-day, a space, hours:minutes:seconds:milliseconds, then "
            // Z"; ParseExact throws on anything else.
            DateTime parsed = DateTime.ParseExact(utc, "yyyy'-'MM'-'dd HH':'mm':'ss':'fff' Z'", CultureInfo.InvariantCulture);
            // The string may trail the current time by up to two seconds but must not be ahead of
            // it.
            Assert.InRange((DateTime.UtcNow - parsed).TotalSeconds, 0, 2);
        }

        [Fact]
        public void MessageBoxShowsTheHostsMessage()
        {
            string shown = null;
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                // The plug-in's box is found by its caption among the open forms.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "EvraVio VSA Message");
                if (box == null)
                    return;
                timer.Stop();
                // Mono's message box paints its text from this field.
                shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.Close();
            };
            timer.Start();
            sbyte* message = Globals.convertString("Licence refused");
            Module1.TS_MessageBox(message);
            Module1.FreeMemory(message);
            timer.Dispose();
            Assert.Equal("Licence refused", shown);
        }
    }
}
