using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DRARIZO
{
#pragma warning disable 0419

	// Console tracer to display trace messages on console (enable if /Console switch)
	// --------------------------------------------------------------------------------
	public class ConsoleTracer : ConsoleTraceListener
	// --------------------------------------------------------------------------------
	{
		/// <summary>
		/// Only called when the console switch is present; the return value is ignored, so an
		/// already attached console leaves it false.
		/// </summary>
		[DllImport("kernel32.dll")] public static extern bool AllocConsole();

		// Static constructor for this class
		// ---------------------------------
		static ConsoleTracer()
		// ---------------------------------
		{
			// Now is important to check if "/console" switch specified
			// --------------------------------------------------------
			if (!Environment.CommandLine.ToLower().Contains("/console")) return;

			// If debugging UI, allocate a console for it
			// ------------------------------------------
			AllocConsole();
			// Buffer width is set after height; both must be at least the window size or the
			// setter throws.
			Console.BufferHeight = 3000;
			Console.BufferWidth = 150;
			// A white background needs Clear to repaint the whole buffer, otherwise only newly
			// written text gets the colour.
			Console.BackgroundColor = ConsoleColor.White;
			Console.Clear();
		}

		// Format the message to the console as required
		// ----------------------------------------------
		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
		// ----------------------------------------------
		{
			// Display the message in the console
			// ----------------------------------
			if (args == null) TraceEvent(eventCache, source, eventType, id, format);
			else TraceEvent(eventCache, source, eventType, id, string.Format(format, args));
		}

		// Display the trace event on the console
		// --------------------------------------
		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
		// --------------------------------------
		{
			if (source == "Title")
			{
				// Write a title line
				// ------------------
				Console.ForegroundColor = ConsoleColor.Blue;
				// The trailing space separates the title text from the dash padding; a title of 60
				// or more characters gets no dashes.
				message += " ";
				Console.WriteLine("{0,-12} {1}", DateTime.Now, message.PadRight(60, '-'));
			}
			else if (source == "EndTitle")
			{
				// Write a end of title line
				// -------------------------
				Console.ForegroundColor = ConsoleColor.Blue;
				message = "End " + message + " ";
				Console.WriteLine("{0,-12} {1}", DateTime.Now, message.PadRight(60, '-'));
			}
			else
			{
				// Colour is set before each write and never restored, so every branch must set its
				// own colour or it inherits the previous line's.
				switch (eventType)
				{
					case TraceEventType.Information:
						{
							Console.ForegroundColor = ConsoleColor.DarkGreen;
							Console.WriteLine("{0,-12} {1,-10} I {2}", DateTime.Now, source, message);
							break;
						}
					case TraceEventType.Warning:
						{
							Console.ForegroundColor = ConsoleColor.Magenta;
							Console.WriteLine("{0,-12} {1,-10} W {2}", DateTime.Now, source, message);
							break;
						}
					case TraceEventType.Error:
					case TraceEventType.Critical:
						{
							Console.ForegroundColor = ConsoleColor.DarkRed;
							Console.WriteLine("{0,-12} {1,-10} E {2}", DateTime.Now, source, message);
							break;
						}

					default:
						{
							Console.ForegroundColor = ConsoleColor.DarkGray;
							// Verbose and other untyped events containing "->" are shown in blue
							// like section markers; the source column here is not padded.
							if (message.Contains("->")) Console.ForegroundColor = ConsoleColor.Blue;
							Console.WriteLine("{0,-12} {1} V {2}", DateTime.Now, source, message);
							break;
						}
				}
			}
		} // TraceEvent method
	} // ConsoleTracer class
} // Namespace
