/*
 * Wraps a Crestron CTimer so a J_TimerCallback fires once after a delay or repeatedly at an
 * interval. Callback must be set before CreateTimer or CreateTimerWithRepeat, which replace any
 * earlier CTimer. Each firing passes this wrapper to the callback, and clearing Callback makes the
 * next firing dispose the timer.
 */
using System;
using Crestron.SimplSharp;
using J_Debug;

namespace J_Timers
{
	public class J_Timer
	{
        public const string DebugSystem = "J_Timer";
        private J_Debug.J_Debugger.J_DebugSystem myDebugger = J_Debug.J_Debugger.CreateSubSystem(DebugSystem);
        private CTimer JanusTimer;
        private J_TimerCallback _Callback;

        private int _StartDelay = 0;
        public int StartDelay 
        { 
            get
            {
                return _StartDelay;
            }
        }
        private int _Repeat = 0;
        public int Repeat 
        { 
            get
            {
                return _Repeat;
            } 
        }

        public J_TimerCallback Callback
        {
            get { return _Callback; }
            set { _Callback = value; }
        }

        public J_Timer()
		{

		}

        public void CreateTimerWithRepeat(int time, int repeat)
        {
            TimerCreation(time, repeat);
        }
        public void CreateTimer(int time)
        {
            TimerCreation(time, 0);
        }
        public void Stop()
        {
            JanusTimer.Dispose();
        }

        /// <summary>
        /// Runs on each CTimer expiry; with Callback cleared, the timer disposes itself, which ends
        /// any repeats.
        /// </summary>
        private void TimerCallback(Object state)
        {
            if (null != Callback)
                Callback(this);
            else
                JanusTimer.Dispose();
        }

        private void TimerCreation(int time, int repeat)
        {
            if (null == Callback)
                throw new Exception("Callback is null. Can not start a timer with a null value in Callback.");

            _StartDelay = time;
            _Repeat = repeat;
            // Only one CTimer is kept; restarting disposes the old one so it cannot fire alongside
            // the new one.
            if (null != JanusTimer)
                JanusTimer.Dispose();
            // A repeat of zero means one-shot, e.g. CreateTimer(500) fires once after 500 ms,
            // while CreateTimerWithRepeat(500, 1000) fires at 500 ms and then every 1000 ms.
            if (0 == _Repeat)
            {
                myDebugger.PrintLine("Creating timer with delay of: " + time + "ms");
                JanusTimer = new CTimer(TimerCallback, time);
            }
            else
            {
                myDebugger.PrintLine("Creating timer with delay of: " + time + "ms and repeating every " + repeat + "ms");
                JanusTimer = new CTimer(TimerCallback, null, time, repeat);
            }
        }
	}
}
