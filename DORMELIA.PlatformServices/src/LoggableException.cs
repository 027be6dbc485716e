/*
 * Defines an exception that pairs a technical message with an optional user message and logs both,
 * along with every nested exception's details. Log builds its text through FlattenException and
 * sets Logged, so later calls on the same instance write nothing.
 */
using System;
using System.Runtime.Serialization;
using Common.Logging;

namespace DORMELIA.PlatformServices
{
    [Serializable]
    public class LoggableException : Exception
    {
        public string UserMessage { get; set; }
        public bool Logged { get; private set; }

        /// <summary>
        /// Deserialization constructor: if the UserMessage entry is missing, GetString throws, the
        /// empty catch swallows it, and UserMessage stays null.
        /// </summary>
        protected LoggableException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            try
            {
                UserMessage = info.GetString("UserMessage");
            }
            catch { }
        }

        public LoggableException(string message) : base(message) { }

        public LoggableException(string message, Exception innerException)
            : base(message, innerException) { }

        public LoggableException(string message, string userMessage)
            : base(message)
        {
            UserMessage = userMessage;
        }

        public LoggableException(
            string message,
            string userMessage,
            Exception innerException)
            : base(message, innerException)
        {
            UserMessage = userMessage;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("UserMessage", UserMessage);
        }

        public void Log(ILog logger)
        {
            if (!Logged)
            {
                logger.ErrorFormat("{0} - Exception details: {1}",
                    UserMessage,
                    FlattenException());

                // Set only after ErrorFormat returns, so if the logger throws, a later Log call
                // tries again.
                Logged = true;
            }
        }

        public string FlattenException()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.AppendLine(Message);
            stringBuilder.AppendLine(StackTrace);

            var exc = InnerException;
            // Follows InnerException links from outermost to innermost. An exception that was
            // never thrown has a null StackTrace, and AppendLine then adds an empty line.
            while (exc != null)
            {
                stringBuilder.AppendLine(exc.Message);
                stringBuilder.AppendLine(exc.StackTrace);
                exc = exc.InnerException;
            }

            return stringBuilder.ToString();
        }
    }
}
