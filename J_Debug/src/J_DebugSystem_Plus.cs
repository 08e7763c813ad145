using System;
using Crestron.SimplSharp;

namespace J_Debug
{
    /// <summary>
    /// Wraps one named debugger subsystem, and every print goes through it.
    /// </summary>
    public class J_DebugSystem_Plus
    {
        // The debuger system
        private J_Debugger.J_DebugSystem myDebugger;

        /// <summary>
        /// Setup the Debugger to be a Subsytem. Useful for creating InstanceName Subsytems
        /// </summary>
        /// <param name="toUse"></param>
        public void ConfigureAsSubSystem(String toUse)
        {
            myDebugger = J_Debugger.CreateSubSystem(toUse);
            J_Debugger.EnableSystem(toUse);
        }

        /// <summary>
        /// Call ConfigureAsSubSystem first; until then myDebugger is null and printing throws.
        /// </summary>
        public void PrintLine(String toPrint)
        {
            myDebugger.PrintLine(toPrint);
        }
        public void Print(String toPrint)
        {
            myDebugger.PrintLine(toPrint);
        }
    }
}
