using System;
using Crestron.SimplSharp;

namespace J_Debug
{
    /// <summary>
    /// Entry Point for all systems that use the Debugger Library
    ///     To Setup and a subsystem useCreateSubSystem("SystemName");
    /// 
    /// </summary>
    public class J_Debugger
    {
        /// <summary>
        /// Master switch, on from the start. A subsystem still prints nothing until EnableSystem
        /// sets its own flag.
        /// </summary>
        private static bool _debugEnabled = true;
        private static bool _PrintAllDebug = false;

        private static void MasterPrint(String toPrint)
        {
            String toOutput = "J_Debugger: " + toPrint;
            CrestronConsole.PrintLine(toOutput);
        }

        /// <summary>
        /// Maps each subsystem name to its enabled flag. Each name is added once and starts
        /// disabled. Every J_DebugSystem made with that name reads the same flag.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, bool> AllSystems = new System.Collections.Generic.Dictionary<string, bool>();

        // Create a named subsystem for use with debugger
        public static J_DebugSystem CreateSubSystem(String systemName)
        {
            // Rejects any name with a space, including a leading or trailing one. A null name
            // throws NullReferenceException here, before anything is registered.
            if (systemName.Split(' ').Length != 1)
                throw new SubsystemNameException("The name: " + systemName + " is not valid as it contains space");
            MasterPrint("Creating Logger - " + systemName);
            J_DebugSystem toCreate = new J_DebugSystem(systemName);
            // Creating an existing name again returns a new object but keeps the current shared
            // flag.
            if (!AllSystems.ContainsKey(systemName))
            {
                AllSystems.Add(systemName, false);
            }

            return toCreate;
        }

        // Used for setting debug state. Setting this to false will disable all future prints
        public static bool DebugEnabled
        {
            set
            {
                MasterPrint("Setting All Debug to - " + value);
                _debugEnabled = value;
            }
            get
            {
                return _debugEnabled;
            }
        }

        // Create "raw" prints that will allways print, regardless of full debujg state
        public static bool PrintAllDebug
        {
            get
            {
                return _PrintAllDebug;
            }
            set
            {
                MasterPrint("Setting PrintAll Debug to - " + value);
                _PrintAllDebug = value;
            }
        }

        // Use systems have to be enabled to use
        public static void EnableSystem(String systemName)
        {
            // Names that were never created are ignored without any message.
            if (AllSystems.ContainsKey(systemName))
            {
                MasterPrint("Enabling - " + systemName);
                AllSystems[systemName] = true;
            }
        }

        public static void DisableSystem(String systemName)
        {
            if (AllSystems.ContainsKey(systemName))
            {
                MasterPrint("Disabling - " + systemName);
                AllSystems[systemName] = false;
            }
        }

        // Console Commands
        //      Subsystem: debug -subsystem -on/off systemName
        //      All System: debug -all -on/off
        public static void ConsoleCommand(String[] command)
        {
            // Only indexes 1 to 3 are read. Any other argument count or an unknown switch is
            // ignored silently.
            if (null != command)
            {
                if (3 == command.Length)
                {

                    if (command[1] == "-all")
                    {
                        if (command[2] == "-on")
                        {
                            // "-all -on" sets only PrintAllDebug. That prints every subsystem
                            // whatever the master switch and per-system flags say.
                            PrintAllDebug = true;
                        }
                        else if (command[2] == "-off")
                        {
                            // "-all -off" also clears the master switch. Subsystems that are still
                            // enabled stay quiet until a "-subsystem -on".
                            DebugEnabled = false;
                            PrintAllDebug = false;
                        }
                    }
                }
                else if (4 == command.Length) // command[3] == 'subsystemname'
                {

                    if (command[1] == "-subsystem") // Subsystem
                    {
                        if (command[2] == "-on")
                        {
                            // Turns the master switch back on after "-all -off". Without this,
                            // enabling a subsystem would print nothing.
                            if (!DebugEnabled)
                                DebugEnabled = true;

                            EnableSystem(command[3]);
                        }
                        else if (command[2] == "-off")
                        {
                            // A disabled subsystem still prints while PrintAllDebug is true.
                            DisableSystem(command[3]);
                        }
                    }
                }
            }
        }

        public class J_DebugSystem
        {
            /// <summary>
            /// Get Method to return system name
            /// </summary>
            public String SystemName
            {
                get
                {
                    return _systemName;
                }
            }

            /// <summary>
            /// Constructor for System
            /// </summary>
            public J_DebugSystem(String systemName)
            {
                _systemName = systemName;
            }

            /// <summary>
            /// Prints a message to the IPCP's console port, including a line feed character 
            /// at the end. The message will also be preceeded with the SystemName and time since boot
            /// </summary>
            /// <param name="toPrint">Message to be sent out the console port.</param>
            public void PrintLine(String toPrint)
            {
                // && binds tighter than ||, so this prints when (master on and this system on) or
                // PrintAllDebug. The name must have been registered through CreateSubSystem. While
                // the master switch is on, an unknown name throws KeyNotFoundException here.
                String toOutput = _systemName + ' ' + '(' + CrestronEnvironment.TickCount.ToString() + ')' + ": " + toPrint;
                if (J_Debugger.DebugEnabled && J_Debugger.AllSystems[_systemName] || J_Debugger.PrintAllDebug)
                {
                    CrestronConsole.PrintLine(toOutput);
                }
            }

            /// <summary>
            /// Prints a message to the IPCP's console port. The message is preceeded
            /// with the SystemName. 
            /// </summary>
            /// <param name="toPrint">Message to be sent out the console port.</param>
            public void Print(String toPrint)
            {
                String toOutput = _systemName + ": " + toPrint;
                if (J_Debugger.DebugEnabled && J_Debugger.AllSystems[_systemName] || J_Debugger.PrintAllDebug)
                {
                    CrestronConsole.Print(toOutput);
                }
            }


            private String _systemName;
        }

        public class SubsystemNameException : Exception
        {
            public SubsystemNameException(String message) : base(message) { }
        }
    }
}
