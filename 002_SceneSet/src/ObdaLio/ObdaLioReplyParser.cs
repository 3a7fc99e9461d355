/*
 * Base reply parser. Parse stores the message error and, for an ObdaLioError reply, the reply text
 * read as an error number. On Success it keeps the raw text and calls DerivedParse, which
 * subclasses override to extract their own data. Subclass constructors call Parse themselves.
 */
namespace ObdaLio
{
    public class ObdaLioReplyParser
    {
        TargetedMessage.MessageError error;
        public TargetedMessage.MessageError MessageError
        {
            get => error;
            private set { }
        }

        int errorNumber;
        public int MessageErrorNumber
        {
            get => errorNumber;
            private set { }
        }

        public static ObdaLioReplyParser ObdaLioReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
        {
            return new ObdaLioReplyParser(reply, MessageError);
        }
        protected ObdaLioReplyParser()
        {

        }

        protected ObdaLioReplyParser(string reply, TargetedMessage.MessageError MessageError)
        {
            Parse(reply, MessageError);
        }

        protected void Parse(string reply, TargetedMessage.MessageError MessageError)
        {
            error = MessageError;
            if (MessageError == TargetedMessage.MessageError.ObdaLioError)
            {
                // If the reply text is not an integer, errorNumber stays 0.
                int.TryParse(reply, out errorNumber);
            };
            // On Timeout, TCPError or ObdaLioError, replyText stays null and DerivedParse is not
            // called, so subclass collections remain empty.
            if (error == TargetedMessage.MessageError.Success)
            {
                replyText = reply;
                DerivedParse(replyText);
            }
        }
        protected virtual void DerivedParse(string replyText)
        {

        }

        protected string replyText;
        public string ReplyText
        {
            get { return replyText; }
            private set { }
        }


    }
}
