using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes

namespace J_SerialPort_NS
{
    /// <summary>
    /// Takes SimplSharpString rather than string so SIMPL+ can bind handlers.
    /// </summary>
    public delegate void StringParamDelegate (SimplSharpString str);
}
