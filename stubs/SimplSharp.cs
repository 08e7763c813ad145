// Stands in for the Crestron SDK's Crestron.SimplSharp, which no registry serves here.
// Only the members that the four libraries call, doing the real work with .NET's own classes:
// the console, the tick count and System.Threading.Timer.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private String _text;

        public SimplSharpString(String text)
        {
            _text = text;
        }

        public static implicit operator SimplSharpString(String text)
        {
            return new SimplSharpString(text);
        }

        public override String ToString()
        {
            return _text;
        }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(String message)
        {
            Console.WriteLine(message);
        }

        public static void Print(String message)
        {
            Console.Write(message);
        }
    }

    public static class CrestronEnvironment
    {
        public static int TickCount
        {
            get { return Environment.TickCount; }
        }
    }

    public delegate void CTimerCallbackFunction(Object userSpecific);

    public class CTimer : IDisposable
    {
        private Timer _timer;

        // Fires once, after dueTime ms
        public CTimer(CTimerCallbackFunction callbackFunction, long dueTime)
            : this(callbackFunction, null, dueTime, Timeout.Infinite)
        {
        }

        // Fires after dueTime ms, then every repeatPeriod ms until Dispose
        public CTimer(CTimerCallbackFunction callbackFunction, Object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(delegate(Object state) { callbackFunction(state); }, userSpecific, dueTime, repeatPeriod);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
