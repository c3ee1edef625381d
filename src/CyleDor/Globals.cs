/*
 * Shared static state and helpers: P/Invoke entry points into VSG3CALLATOR.dll, conversions
 * between managed strings and null-terminated native buffers, a filter that passes only listed
 * sign codes, and the thread body that hosts the help dialog. Most of the native calls take an int
 * handle as their first argument, and the per-bar ones also take a bar position or index.
 * DialogBoxThread creates the dialog and stores it in myHelpDialog. Code on other threads can then
 * read it from that static field while the dialog thread runs its message loop.
 */
using System;
using System.Runtime.InteropServices;
using ValteVia;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Threading;


namespace CyleDor
{
    class Globals
    {

        // For the dialog management
        public static VSAHelpDialog myHelpDialog = null;
        public static System.Threading.Thread windowThread = null;
        public static volatile int refCount = 0;
        public static volatile int ID = 10;
        /// <summary>
        /// Backing field for SecurityResponse; it stays null until a caller assigns a response.
        /// </summary>
        private static CALLATORSecureResponse response = null;

        /// <summary>
        /// The explicit LPStr attributes marshal app and symbol as ANSI strings despite
        /// CharSet.Auto, because MarshalAs on a parameter overrides the CharSet default.
        /// </summary>
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "AddToChartEx", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int AddToChartEx([MarshalAs(UnmanagedType.LPStr)] String app, [MarshalAs(UnmanagedType.LPStr)] String symbol, int periods);

        [DllImport("VSG3CALLATOR.dll", EntryPoint = "RemoveFromChart", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int RemoveFromChart(int handle);

        /// <summary>
        /// Passes one bar's date and prices at position pos as doubles, along with the next bar's
        /// close and an int flag. The int the library returns is passed back unchanged.
        /// </summary>
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "AnalysePosn", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int AnalysePosn(int handle, int pos, double date, double open, double high, double low,
            double close, double volume, double close_next_bar, int confirmanalysis);

        [DllImport("VSG3CALLATOR.dll", EntryPoint = "IndAtPos", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int IndAtPos(int handle, int pos);

        /// <summary>
        /// Each bool is marshalled with the default 4-byte Win32 BOOL layout.
        /// </summary>
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "DisplayWindow", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int DisplayWindow(bool command, bool info, bool help);

        /// <summary>
        /// The code string is marshalled as a null-terminated ANSI string for the duration of the
        /// call.
        /// </summary>
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "SecurityFlag", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int SecurityFlag([MarshalAs(UnmanagedType.LPStr)] String code);

        [DllImport("VSG3CALLATOR.dll", EntryPoint = "GetConfValue", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int GetConfValue(int handle, int index);

        // Trend for MA crossover, 0 bullish, 1 bearish
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "TrendAtPos2", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int TrendAtPos2(int handle, int index);

        // actual Stop values - may be filtered - 0 is used as default - shorted or long indication
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "GetDotStop2", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.R4)]
        public static extern float GetDotStop2(int handle, int index, int dir);

        // actual raw Dot values - may not be what we are trading
        [DllImport("VSG3CALLATOR.dll", EntryPoint = "GetDotValue2", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.R4)]
        public static extern float GetDotValue2(int handle, int index);

        [DllImport("VSG3CALLATOR.dll", EntryPoint = "GetDotColorCode2", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int GetDotColorCode2(int handle, int index);

        [DllImport("VSG3CALLATOR.dll", EntryPoint = "ShowHelpAtPosn", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int ShowHelpAtPosn(int handle, int index);

        /// <summary>
        /// Plain static get and set over response with no locking. Every caller on any thread sees
        /// whatever was assigned last, or null before the first assignment.
        /// </summary>
        public static CALLATORSecureResponse SecurityResponse
        {
            get { return response; }
            set { response = value; }
        }
        public static void DebugMessage(String input)
        {
            return;

        }

        /// <summary>
        /// Builds a string by reading UTF-16 characters up to the first null character. A null
        /// pointer yields null instead of throwing. The buffer must be null-terminated, or the read
        /// runs past it.
        /// </summary>
        public unsafe static string convertChar(char * input)
        {
            if (input == null)
                return (null);

            string str = new string(input);
            return (str);
        }
        /// <summary>
        /// Walks forward to the terminating zero byte to find the length, then decodes that many
        /// bytes as UTF-8. For the bytes 41 42 00 the loop stops after two steps, len is 2 and the
        /// result is "AB". A buffer whose first byte is zero gives an empty string.
        /// </summary>
        public unsafe static string convertChar(sbyte * input)
        {
            if (input == null)
                return (null);

            sbyte* ptr = input;
            while (*ptr != '\0') ptr++;

            int len = (int)(ptr - input);
            string str = new string(input, 0, len, Encoding.UTF8);

            return (str);
        }

        // The host frees the copy with Module1.FreeMemory.
        public unsafe static sbyte* convertString(string input)
        {
            if (input == null)
                return (null);

            // Appending "\0" before encoding gives a terminating zero byte, so the sbyte* readers
            // above can read the result back. For example, "ab" becomes the three bytes 61 62 00.
            byte[] bytes = Encoding.UTF8.GetBytes(input + "\0");
            // This memory is unmanaged and not tracked by the garbage collector; it stays
            // allocated until freed explicitly.
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ((sbyte*)ptr);
        }

        /// <summary>
        /// Same scan and UTF-8 decode as convertChar(sbyte*), so both return the same string for
        /// the same buffer.
        /// </summary>
        public unsafe static string ConvertSBytePointer(sbyte* input)
        {
            if (input == null)
                return (null);
            sbyte* ptr = input;
            while (*ptr != '\0') ptr++;

            int len = (int)(ptr - input);
            string str = new string(input, 0, len, Encoding.UTF8);

            return (str);
        }
        /// <summary>
        /// Returns the full file path of the assembly that defines Globals, as reported by
        /// Assembly.Location.
        /// </summary>
        public static string GetAssemblyPath()
        {
            string returnvalue = System.Reflection.Assembly.GetAssembly(typeof(Globals)).Location;
            return returnvalue;
        }

        /// <summary>
        /// Returns the sign unchanged only if it appears in the case list below, and 0 for anything
        /// else, so 0 also means "filtered out". For example, 11 and -11 are both listed and come
        /// back as is, while 10 is not listed and yields 0. The list is not symmetric: 16 is kept
        /// but -16 is not. To keep or drop a code, add or remove its case; the order of the cases
        /// has no effect.
        /// </summary>
        public static int SignFilter(int sign)
        {
            switch (sign)
            {
                case 1: break;
                case 101: break;
                case 102: break;
                case 106: break;
                case 107: break;
                case 11: break;
                case 112: break;
                case 113: break;
                case 115: break;
                case 116: break;
                case 119: break;
                case 12: break;
                case 122: break;
                case 123: break;
                case 124: break;
                case 127: break;
                case 129: break;
                case 13: break;
                case 131: break;
                case 132: break;
                case 133: break;
                case 134: break;
                case 135: break;
                case 137: break;
                case 143: break;
                case 144: break;
                case 146: break;
                case 147: break;
                case 16: break;
                case 19: break;
                case 198: break;
                case 199: break;
                case 21: break;
                case 22: break;
                case 23: break;
                case 28: break;
                case 29: break;
                case 3: break;
                case 30: break;
                case 32: break;
                case 33: break;
                case 34: break;
                case 36: break;
                case 4: break;
                case 43: break;
                case 44: break;
                case 45: break;
                case 49: break;
                case 51: break;
                case 52: break;
                case 53: break;
                case 54: break;
                case 56: break;
                case 57: break;
                case 6: break;
                case 63: break;
                case 7: break;
                case 70: break;
                case 74: break;
                case 76: break;
                case 77: break;
                case 78: break;
                case 79: break;
                case 8: break;
                case 81: break;
                case 82: break;
                case 83: break;
                case 84: break;
                case 85: break;
                case 86: break;
                case 87: break;
                case 89: break;
                case 9: break;
                case 91: break;
                case 94: break;
                case 96: break;
                case 97: break;
                case 99: break;
                case -1: break;
                case -10: break;
                case -100: break;
                case -101: break;
                case -102: break;
                case -103: break;
                case -104: break;
                case -106: break;
                case -107: break;
                case -108: break;
                case -11: break;
                case -115: break;
                case -119: break;
                case -121: break;
                case -122: break;
                case -123: break;
                case -126: break;
                case -127: break;
                case -128: break;
                case -129: break;
                case -130: break;
                case -134: break;
                case -14: break;
                case -142: break;
                case -143: break;
                case -145: break;
                case -146: break;
                case -148: break;
                case -15: break;
                case -159: break;
                case -192: break;
                case -193: break;
                case -194: break;
                case -198: break;
                case -199: break;
                case -2: break;
                case -21: break;
                case -22: break;
                case -23: break;
                case -24: break;
                case -25: break;
                case -26: break;
                case -27: break;
                case -28: break;
                case -29: break;
                case -30: break;
                case -32: break;
                case -33: break;
                case -34: break;
                case -36: break;
                case -37: break;
                case -38: break;
                case -40: break;
                case -48: break;
                case -49: break;
                case -5: break;
                case -50: break;
                case -51: break;
                case -52: break;
                case -53: break;
                case -54: break;
                case -55: break;
                case -57: break;
                case -58: break;
                case -59: break;
                case -6: break;
                case -63: break;
                case -67: break;
                case -68: break;
                case -7: break;
                case -71: break;
                case -76: break;
                case -78: break;
                case -8: break;
                case -84: break;
                case -86: break;
                case -89: break;
                case -9: break;
                case -90: break;
                case -92: break;
                case -94: break;
                case -96: break;
                case -97: break;
                // filter signs
                default:
                    // Any unlisted value maps to 0, and 0 itself is not listed, so it also returns
                    // 0.
                    return (0);
            }
            // Listed signs reach this line through their break and are returned unchanged.
            return (sign);
        }

        /// <summary>
        /// The STAThread attribute takes effect only on an application entry point. The apartment
        /// state this method runs in therefore comes from how its Thread object is configured
        /// before Start.
        /// </summary>
        [STAThread]
        public static void DialogBoxThread()
        {
            Exception appExcept = null;
            System.Windows.Threading.Dispatcher runningDispatcher = null;
            try
            {
                    try
                    {

                        // Both settings must be applied before the first window in the application
                        // is created; SetCompatibleTextRenderingDefault throws
                        // InvalidOperationException if one already exists.
                        System.Windows.Forms.Application.EnableVisualStyles();
                        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                        // Published through the static field so code on other threads can reach
                        // the dialog while this thread is blocked in its message loop.
                        Globals.myHelpDialog = new VSAHelpDialog();
                    
// New to force hide
                        myHelpDialog.Hide();
                        myHelpDialog.Visible = false;
                        // Application.Run makes the form passed to it visible, so zero opacity is
                        // what keeps the dialog unseen even after Run shows it.
                        myHelpDialog.Opacity = 0.0;

                        // Blocks while running the message loop until myHelpDialog closes; the
                        // lines below run only after that.
                        System.Windows.Forms.Application.Run(myHelpDialog);

                        // Gets or creates the WPF Dispatcher for this thread and queues a shutdown
                        // on it. Dispatcher.Run then processes that request and returns, and the
                        // thread can end.
                        runningDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                        runningDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
                        System.Windows.Threading.Dispatcher.Run();
                    }
                    catch (Exception e)
                    {
                        // Any exception from creating, hiding or running the dialog lands here and
                        // is handed to DebugMessage with its stack trace. The exception does not
                        // escape the thread, and the method returns normally.
                        appExcept = e;
                        string debugmessage;
                        debugmessage = "DialogBoxThread: " + appExcept.Message + ", " + appExcept.StackTrace;
                        DebugMessage(debugmessage);
                    }
            }
            finally
            {
            }
        }

    }




}
