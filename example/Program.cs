/*
 * Runs the plug-in's exported calls in the order a charting host would: take a reference, run the
 * licence check, subclass a chart window, compute values over sample bars, show and kill the help
 * dialog, then undo the subclassing and drop the reference. Strings going into the plug-in are
 * built with Globals.convertString. Strings coming back are copied and released through
 * FromPlugin. The licence result code is kept until the end, where any code other than 1 has the
 * security message shown in the plug-in's message box.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CyleDor;

namespace CyleDor.Example
{
    // Does what the charting host does when the indicator is put on a chart and taken off again.
    unsafe class Program
    {
        // The host hands its strings over zero-terminated and unmanaged.
        static sbyte* HostString(string text)
        {
            return Globals.convertString(text);
        }

        static string FromPlugin(sbyte* text)
        {
            string result = Globals.ConvertSBytePointer(text);
            // The text is already copied into a managed string, so releasing the plug-in's buffer
            // afterwards leaves the result intact.
            Module1.FreeMemory(text);
            return result;
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that creates and shows
        /// forms.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Console.WriteLine("RefCount " + Module1.IncRefCount() + ", UniqueID " + Module1.GetUniqueID() + ", TS_GetID " + Module1.TS_GetID());

            string folder = Path.GetDirectoryName(Globals.GetAssemblyPath());
            int code = Module1.RunSecurity(HostString(folder), HostString("user.pwd"), HostString("ExampleBroker"), 123456, HostString("CyleDor"));
            Console.WriteLine("RunSecurity " + code + ": " + FromPlugin(Module1.SecurityMessage()));

            Form chart = new Form { Text = "Chart", Width = 480, Height = 320 };
            chart.Show();
            // Lets the new form handle its pending show messages before its handle goes to
            // SubclassWindow.
            Application.DoEvents();
            int reference;
            // The reference is written through the pointer and is what UnsubclassWindow takes near
            // the end.
            Module1.SubclassWindow(chart.Handle.ToInt32(), &reference);
            Console.WriteLine("SubclassWindow " + reference);

            // Each row is open, high, low, close, volume, matching the printout below.
            double[,] bars = { { 10.0, 10.5, 9.8, 10.2, 1200 }, { 10.2, 10.9, 10.1, 10.8, 1500 }, { 10.8, 10.9, 10.3, 10.4, 900 }, { 10.4, 10.6, 10.2, 10.4, 1600 },
                { 10.4, 10.5, 9.9, 10.1, 1700 }, { 10.1, 10.8, 10.0, 10.7, 1800 } };
            // Starts at 2 because each call needs this bar's and the two previous volumes plus
            // this and the previous close; bar 2 passes volumes 900, 1500, 1200 and closes 10.4,
            // 10.8.
            for (int i = 2; i < bars.GetLength(0); i++)
            {
                Console.WriteLine("Bar " + i + ": open " + bars[i, 0] + " high " + bars[i, 1] + " low " + bars[i, 2] + " close " + bars[i, 3] + " volume " + bars[i, 4]
                    + " -> volume colour " + Module1.CalcVolumeColor(bars[i, 4], bars[i - 1, 4], bars[i - 2, 4], bars[i, 3], bars[i - 1, 3]));
            }
            foreach (int sign in new int[] { 101, 2, -97, -3 })
                Console.WriteLine("SignFilter(" + sign + ") = " + Module1.SignFilter(sign));
            foreach (double value in new double[] { 1e40, -1e-50, 10.4 })
                Console.WriteLine("ForceFloatRange(" + value + ") = " + Module1.ForceFloatRange(value));
            Console.WriteLine("GetCurrentTimeUTC " + Module1.GetCurrentTimeUTC() + ", GetCurrentUTCStr " + FromPlugin(Module1.GetCurrentUTCStr()));

            Module1.ShowDialog(chart.Handle.ToInt32(), HostString("chart;SOS"));
            Console.WriteLine("Help dialog shown: " + Module1.IsDialogRunning());
            // Keeps the dialog up for three seconds before it is hidden and then destroyed.
            Thread.Sleep(3000);
            Module1.HideDialog();
            Module1.KillDialog();
            Console.WriteLine("Help dialog killed: " + Module1.IsDialogRunning());

            Console.WriteLine("UnsubclassWindow " + Module1.UnsubclassWindow(reference));
            Module1.KillSubClassing();
            Console.WriteLine("RefCount " + Module1.DecRefCount());

            // code still holds the RunSecurity result from the start; the security tests show a
            // server refusal gives 0.
            if (code != 1)
                Module1.TS_MessageBox(Module1.SecurityMessage());
        }
    }
}
