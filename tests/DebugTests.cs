/*
 * Tests for J_Debugger and J_DebugSystem_Plus that check what reaches the console: a subsystem
 * prints only while it is enabled, a console command switches one subsystem or all of them, and a
 * name with a space is refused. Console_Output captures that text by pointing Console.Out at a
 * StringWriter while the action runs. J_Debugger's switches are static, so the constructor resets
 * them before each test, and the assembly attribute keeps the tests from running at the same time.
 */
using System;
using System.IO;
using J_Debug;
using Xunit;

// J_Debugger keeps static state and prints to the console
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace J_Tests
{
    public class DebugTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these static switches are reset before
        /// every test, undoing an "-all -on" or "-all -off" that an earlier test sent.
        /// </summary>
        public DebugTests()
        {
            J_Debugger.DebugEnabled = true;
            J_Debugger.PrintAllDebug = false;
        }

        // What the console shows while toRun runs
        public static String Console_Output(Action toRun)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            // The finally restores the real writer even if toRun throws, so later tests and the
            // runner still write to the console.
            Console.SetOut(output);
            try {
                toRun();
            } finally {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void SubsystemPrintsOnlyWhileEnabled()
        {
            J_Debugger.J_DebugSystem system = J_Debugger.CreateSubSystem("DebugTest");
            String output = Console_Output(delegate {
                system.PrintLine("first");
                J_Debugger.EnableSystem("DebugTest");
                system.PrintLine("second");
                J_Debugger.DisableSystem("DebugTest");
                system.PrintLine("third");
            });
            Assert.DoesNotContain("first", output);
            // -?\d+ accepts any integer, negative included, in the parentheses between the
            // subsystem name and the message.
            Assert.Matches(@"DebugTest \(-?\d+\): second", output);
            Assert.DoesNotContain("third", output);
        }

        [Fact]
        public void NameWithSpaceThrows()
        {
            Assert.Throws<J_Debugger.SubsystemNameException>(delegate { J_Debugger.CreateSubSystem("Debug Test"); });
        }

        [Fact]
        public void ConsoleCommandTurnsPrintingOnAndOff()
        {
            J_Debugger.J_DebugSystem system = J_Debugger.CreateSubSystem("ConsoleTest");
            Func<String, String> printAfter = delegate(String command) {
                return Console_Output(delegate {
                    // Split(' ') turns the command line into words, so "debug -all -on" reaches
                    // ConsoleCommand as three arguments.
                    J_Debugger.ConsoleCommand(command.Split(' '));
                    system.PrintLine("printed");
                });
            };
            Assert.Contains("): printed", printAfter("debug -subsystem -on ConsoleTest"));
            // Each call runs after the commands of the calls before it, so this checks that "-off"
            // undoes the "-on" that came before.
            Assert.DoesNotContain("printed", printAfter("debug -subsystem -off ConsoleTest"));
            Assert.Contains("): printed", printAfter("debug -all -on"));
            Assert.DoesNotContain("printed", printAfter("debug -all -off"));
        }

        [Fact]
        public void DebugSystemPlusPrintsOnceConfigured()
        {
            J_DebugSystem_Plus plus = new J_DebugSystem_Plus();
            plus.ConfigureAsSubSystem("PlusTest");
            Assert.Matches(@"PlusTest \(-?\d+\): hello", Console_Output(delegate { plus.PrintLine("hello"); }));
        }
    }
}
