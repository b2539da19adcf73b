using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A value that travels with a call in a message header instead of its body, for operations
    /// whose body is a stream (IFileStreamService.PushFile takes the file's request this way).
    /// Set <see cref="Current"/> inside an OperationContextScope on the client; the service reads
    /// it from the incoming message.
    /// </summary>
    public class GenericContext<T>
    {
        /// <summary>The header's name; its namespace is the type's.</summary>
        public const string HeaderName = "GenericContext";
        public static readonly string HeaderNamespace = "urn:toolcontrol:context:" + typeof(T).FullName;

        public T Value { get; }

        //---------------------------------------------------------------------------------------------
        public GenericContext(T value)
        {
            Value = value;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The value of the current operation: read from the incoming message's header, or set as
        /// a header of the outgoing message. Null outside an operation context or without the
        /// header.
        /// </summary>
        public static GenericContext<T> Current
        {
            get
            {
                OperationContext context = OperationContext.Current;
                if (context == null)
                {
                    return null;
                }
                MessageHeaders headers = context.IncomingMessageHeaders;
                int index = headers?.FindHeader(HeaderName, HeaderNamespace) ?? -1;
                if (index < 0)
                {
                    headers = context.OutgoingMessageHeaders;
                    index = headers?.FindHeader(HeaderName, HeaderNamespace) ?? -1;
                }
                return index < 0 ? null : new GenericContext<T>(headers.GetHeader<T>(index));
            }
            set
            {
                OperationContext context = OperationContext.Current;
                if (context == null)
                {
                    throw new System.InvalidOperationException("GenericContext can only be set inside an operation context scope");
                }
                MessageHeaders headers = context.OutgoingMessageHeaders;
                int index = headers.FindHeader(HeaderName, HeaderNamespace);
                if (index >= 0)
                {
                    headers.RemoveAt(index);
                }
                if (value != null)
                {
                    headers.Add(MessageHeader.CreateHeader(HeaderName, HeaderNamespace, value.Value));
                }
            }
        }
    }
}
