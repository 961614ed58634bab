/*
 * Pairs a message signature with the delegates that handle it; both must be non-null, and neither
 * can be replaced after construction.
 */
namespace Skybound.Responsive
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    [DebuggerStepThrough]
    public sealed class MessageMapping
    {
        public MessageMapping(MessageSignature signature, IEnumerable<Delegate> messageHandlers)
        {
            Require.NotNull(signature, "signature");
            Require.NotNull(messageHandlers, "messageHandlers");

            Signature        = signature;
            // The sequence is kept as passed, without being enumerated or copied.
            MessageHandlers = messageHandlers;
        }

        public MessageSignature Signature { get; private set; }
        public IEnumerable<Delegate> MessageHandlers { get; private set; }
    }
}
