/*
 * Holds one queued event: a window handle, an event type, two integer parameters, a local time
 * value and a message string. Each of the three constructors sets every field. The two without a
 * message argument set mes to String.Empty, so mes is null only if a caller passes or assigns
 * null.
 */
using System;



namespace CyleDor
{
    class EventQueueData
    {
        public IntPtr _hWnd;
        public int EventType;
        public int Param1;
        public int Param2;
        public string mes;
        public int EventLocalTime;

        /// <summary>
        /// Stores the arguments as given, with no checks; a null mes stays null.
        /// </summary>
        public EventQueueData(IntPtr hWnd, int EventType, int Param1, int Param2, int EventLocalTime, string mes)
        {
            this._hWnd = hWnd;
            this.EventType = EventType;
            this.Param1 = Param1;
            this.Param2 = Param2;
            this.EventLocalTime = EventLocalTime;
            this.mes = mes;
        }
        public EventQueueData(IntPtr hWnd, int EventType, int Param1, int Param2, int EventLocalTime)
        {
            this._hWnd = hWnd;
            this.EventType = EventType;
            this.Param1 = Param1;
            this.Param2 = Param2;
            this.EventLocalTime = EventLocalTime;
            this.mes = String.Empty;
        }
        /// <summary>
        /// Default event: zero handle, zero type, parameters and time, and an empty message.
        /// </summary>
        public EventQueueData()
        {
            this._hWnd = IntPtr.Zero;
            this.EventType = 0;
            this.Param1 = 0;
            this.Param2 = 0;
            this.EventLocalTime = 0;
            this.mes = String.Empty;
        }
    }
}
