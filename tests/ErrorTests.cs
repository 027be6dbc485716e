/*
 * Checks the error-handling helpers. HandleError logs at Error level and then either returns or
 * throws a LoggableException, wrapping foreign exceptions and passing its own exact type on. A
 * LoggableException logs itself once, with inner exceptions and stack traces, and keeps its user
 * message through binary serialization. FlattenException renders an exception chain from outer to
 * inner.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Common.Logging;
using Common.Logging.Simple;
using DORMELIA.PlatformServices;
using Xunit;

namespace Security.Tests
{
    public class ErrorTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with its own empty
        /// capturing logger and counts events from zero.
        /// </summary>
        private readonly CapturingLogger logger = (CapturingLogger)new CapturingLoggerFactoryAdapter().GetLogger("errors");

        /// <summary>
        /// This subclass shows that only the exact LoggableException type is passed on unchanged.
        /// </summary>
        private class DerivedException : LoggableException
        {
            public DerivedException() : base("derived") { }
        }

        /// <summary>
        /// The exception is thrown and caught so its stack trace contains this method's name.
        /// </summary>
        private static Exception Thrown(Exception inner)
        {
            try
            {
                throw new InvalidOperationException("outer", inner);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        [Fact]
        public void HandleError_LogsAndRethrowsOnlyWhenAsked()
        {
            // false logs the user message, then the technical one after ' - Exception details: ',
            // at Error level, without throwing.
            LogHandler.HandleError(logger, "technical", "for the user", false);
            CapturingLoggerEvent logged = logger.LoggerEvents.Single();
            Assert.Equal(LogLevel.Error, logged.Level);
            Assert.StartsWith("for the user - Exception details: technical" + Environment.NewLine, logged.RenderedMessage);

            // Without the flag HandleError throws; the one text serves as both messages, the
            // exception is marked logged, and a second event is recorded.
            var thrown = Assert.Throws<LoggableException>(() => LogHandler.HandleError(logger, "same text"));
            Assert.Equal("same text", thrown.Message);
            Assert.Equal("same text", thrown.UserMessage);
            Assert.True(thrown.Logged);
            Assert.Equal(2, logger.LoggerEvents.Count);
        }

        [Fact]
        public void HandleError_WrapsOtherExceptionsAndPassesLoggableOnesOn()
        {
            var inner = new InvalidOperationException("boom");
            // A foreign exception is wrapped: the message names the context, the user message is
            // kept, the original becomes the inner exception, and its text reaches the log.
            var wrapped = Assert.Throws<LoggableException>(() => LogHandler.HandleError(logger, "Orders.Get", "Try again.", inner));
            Assert.Equal("Exception in 'Orders.Get'.", wrapped.Message);
            Assert.Equal("Try again.", wrapped.UserMessage);
            Assert.Same(inner, wrapped.InnerException);
            Assert.Contains("boom", logger.LastEvent.RenderedMessage);

            var loggable = new LoggableException("mine", "user");
            // Its own exact type is rethrown as the same instance rather than wrapped again.
            Assert.Same(loggable, Assert.Throws<LoggableException>(() => LogHandler.HandleError(logger, "Orders.Get", "other", loggable)));

            // Only the exact type passes on; a subclass is wrapped again.
            var derived = new DerivedException();
            // The subclass is wrapped like a foreign exception; false stops the throw, and the
            // subclass itself is not marked logged.
            LogHandler.HandleError(logger, "Orders.Get", "other", derived, false);
            Assert.False(derived.Logged);
            // Three events are expected, one for each HandleError call in this test.
            Assert.Equal(3, logger.LoggerEvents.Count);
        }

        [Fact]
        public void LoggableException_IsLoggedOnce()
        {
            var ex = new LoggableException("technical", "user", Thrown(new ArgumentException("nested")));
            // The second Log call writes nothing; the single event holds the messages and the
            // thrown inner exception's stack trace.
            ex.Log(logger);
            ex.Log(logger);

            string text = logger.LoggerEvents.Single().RenderedMessage;
            Assert.Contains("technical", text);
            Assert.Contains("outer", text);
            Assert.Contains("nested", text);
            Assert.Contains(nameof(Thrown), text);
        }

        [Fact]
        public void LoggableException_KeepsItsUserMessageThroughSerialization()
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            // UserMessage is not a base Exception member, so this shows it is written and read
            // back with the rest.
            formatter.Serialize(stream, new LoggableException("technical", "for the user", new ArgumentException("nested")));
            stream.Position = 0;
            var copy = (LoggableException)formatter.Deserialize(stream);

            Assert.Equal("technical", copy.Message);
            Assert.Equal("for the user", copy.UserMessage);
            Assert.Equal("nested", copy.InnerException.Message);
        }

        [Fact]
        public void FlattenException_ListsOuterToInnerWithStackTracesUnlessMessagesOnly()
        {
            Exception ex = Thrown(new ArgumentException("inner"));
            string nl = Environment.NewLine;

            // With messages only, each message is followed by a blank line, outer first.
            Assert.Equal("outer" + nl + nl + "inner" + nl + nl, LogHandler.FlattenException(ex, true));
            // By default stack traces are included; the text starts with the outer message and
            // ends three line endings after the inner one.
            string full = LogHandler.FlattenException(ex);
            Assert.StartsWith("outer" + nl, full);
            Assert.Contains(nameof(Thrown), full);
            Assert.EndsWith("inner" + nl + nl + nl, full);
        }
    }
}
