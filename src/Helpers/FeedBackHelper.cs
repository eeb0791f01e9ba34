using System;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers
{
	/// <summary>
	/// Class which contains all methods to manage feedback for the automatic tests.
	/// </summary>
	public static class FeedBackHelper
	{
	    /// <summary>
		/// Write new line in console.
		/// </summary>
		public static void WriteNewLine()
		{
            // The literal "\n" plus WriteLine's own terminator prints two line breaks, leaving one
            // blank line.
            System.Console.WriteLine("\n");
		}

		/// <summary>
		/// Write separator in console.
		/// </summary>
		public static void WriteSeparator()
		{
            System.Console.WriteLine("-----------------------------------------");
		}

		/// <summary>
		/// Write a message in console.
		/// </summary>
		/// <param name="message">An information message.</param>
		public static void WriteMessage(string message)
		{
			// Every message is preceded by a blank line, so the helpers below that call this
			// inherit that spacing.
			WriteNewLine();
            System.Console.WriteLine(message);
		}

        /// <summary>
        /// Write a message in the test case and inform the log level
        /// </summary>
        /// <param name="testCase">the test case</param>
        /// <param name="logLevel">the log level</param>
        /// <param name="message">The message</param>
        public static void WriteInTestCase(TestCaseItem testCase, LogLevel logLevel, string message)
        {
            // Any other log level leaves the console colour as the caller last set it.
            if (logLevel == LogLevel.Error)
            {
                System.Console.ForegroundColor = ConsoleColor.Red;
            }
            else if (logLevel == LogLevel.Info)
            {
                System.Console.ForegroundColor = ConsoleColor.Green;
            }
            else if (logLevel == LogLevel.Warning)
            {
                System.Console.ForegroundColor = ConsoleColor.Yellow;
            }

            // The colour is set before writing so the message itself is printed in the level
            // colour.
            WriteMessage(message);

            // The entry is recorded even when the level matched no colour; a null testCase or Logs
            // throws here, after the console write.
            testCase.Logs.Add(new LogItem { Level = logLevel, Message = message });

            // Reset runs only if the Add succeeds, so an exception above leaves the colour
            // changed.
            System.Console.ResetColor();
        }

        /// <summary>
        /// Write a message containing success or failed feedback.
        /// </summary>
        /// <param name="message">An information message.</param>
        /// <param name="success">Whether the operation succeeded.</param>
        public static void WriteSuccess(string message, bool success)
        {
            System.Console.ForegroundColor = (success ? ConsoleColor.Green : ConsoleColor.Red);
            WriteMessage(string.Format("{0} => {1}", message, success ? "Success" : "Failed"));
            System.Console.ResetColor();
        }

        /// <summary>
        /// Write a message with separator.
        /// </summary>
        /// <param name="message">An information message.</param>
		public static void WriteMessageWithSeparator(string message)
		{
			WriteMessage(message);
			WriteSeparator();
		}

		/// <summary>
		/// Write a message with new line.
		/// </summary>
		/// <param name="message">An information message.</param>
		public static void WriteMessageWithNewLine(string message)
		{
			WriteMessage(message);
			WriteNewLine();
		}

        /// <summary>
        /// Display a new action in the console with new line and separator.
        /// </summary>
        /// <param name="message">The message which contains information about the action.</param>
        public static void WriteConsoleHeader(string message)
        {
            // Blue covers both separators and the message, since every write happens before the
            // reset.
            System.Console.ForegroundColor = ConsoleColor.Blue;
            WriteNewLine();
            WriteSeparator();
            WriteMessage(message);
            WriteSeparator();
            WriteNewLine();
            System.Console.ResetColor();
        }
	}
}
