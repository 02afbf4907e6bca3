/*
 * Tests the console tracer's line format. Console.Out is redirected to a StringWriter for a single
 * TraceEvent call, and the tests check how the captured text ends. Information, warning and error
 * lines pad the source with spaces before a one-letter type, while verbose lines do not. The Title
 * and EndTitle sources pad the message with dashes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DRARIZO.Tests
{
    public class ConsoleTracerTests
    {
        static string Trace(string source, TraceEventType type, string format, params object[] args)
        {
            // Restoring the saved writer in finally keeps a failing call from leaving Console
            // redirected for later tests.
            var output = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                new ConsoleTracer().TraceEvent(null, source, type, 0, format, args);
            }
            finally
            {
                Console.SetOut(output);
            }
            return writer.ToString();
        }

        [Theory]
        [InlineData(TraceEventType.Information, "TRX        I Fragment 7")]
        [InlineData(TraceEventType.Warning, "TRX        W Fragment 7")]
        [InlineData(TraceEventType.Error, "TRX        E Fragment 7")]
        [InlineData(TraceEventType.Verbose, "TRX V Fragment 7")]
        public void TraceEvent_FormatsALineAType(TraceEventType type, string line)
        {
            Assert.EndsWith(line + Environment.NewLine, Trace("TRX", type, "Fragment {0}", 7));
        }

        [Fact]
        public void TraceEvent_PadsATitleWithDashes()
        {
            // Both lines come to 61 characters from the leading space: 10 + 51 for the title and
            // 14 + 47 for the end title.
            Assert.EndsWith(" Download " + new string('-', 51) + Environment.NewLine, Trace("Title", TraceEventType.Information, "Download"));
            Assert.EndsWith(" End Download " + new string('-', 47) + Environment.NewLine, Trace("EndTitle", TraceEventType.Information, "Download"));
        }
    }
}
