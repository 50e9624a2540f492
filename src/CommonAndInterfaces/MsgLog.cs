using System;

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
	/// <summary>
	/// Enum MessageType
	/// </summary>
	public enum MessageType
	{
		/// <summary>
		/// An error.
		/// </summary>
		Error
	}

	/// <summary>
	/// Class MsgLog: writes log entries to standard error.
	/// </summary>
	public static class MsgLog
	{
		/// <summary>
		/// Logs a message with the exception behind it, as one line on standard error.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="exception">The exception.</param>
		/// <param name="messageType">The message type.</param>
		/// <param name="withStackTrace">if set to <c>true</c> the exception's stack trace follows the line.</param>
		public static void LogExMessage(string message, Exception exception, MessageType messageType, bool withStackTrace)
		{
			Console.Error.WriteLine("{0}: {1}: {2}", messageType, message, exception.Message);
			if (withStackTrace)
			{
				Console.Error.WriteLine(exception.StackTrace);
			}
		}
	}
}
